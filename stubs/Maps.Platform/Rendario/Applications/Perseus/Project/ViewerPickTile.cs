// Stand-in for the application core's tile hit by a pick in the viewer, with where in the tile (0..1 from its top left).
namespace Rendario.Applications.Perseus.Project
{
    public class ViewerPickTile
    {
        public ViewerPickTile(int row, int column, double normalizedXPosInTile, double normalizedYPosInTile)
        {
            Row = row;
            Column = column;
            NormalizedXPosInTile = normalizedXPosInTile;
            NormalizedYPosInTile = normalizedYPosInTile;
        }

        public int Row { get; }

        public int Column { get; }

        public double NormalizedXPosInTile { get; }

        public double NormalizedYPosInTile { get; }
    }
}
