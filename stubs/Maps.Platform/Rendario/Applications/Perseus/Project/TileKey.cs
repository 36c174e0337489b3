// Stand-in for the application core's key of a tile in a tile set: its row and column.
namespace Rendario.Applications.Perseus.Project
{
    public struct TileKey
    {
        public TileKey(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; }

        public int Column { get; }

        public override bool Equals(object obj) => obj is TileKey other && other.Row == Row && other.Column == Column;

        public override int GetHashCode() => Row * 397 ^ Column;

        public override string ToString() => Row + "," + Column;
    }
}
