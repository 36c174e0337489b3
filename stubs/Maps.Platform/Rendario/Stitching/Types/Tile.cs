// Stand-in for the stitcher's tile of a tile set: its place in the grid, its image file and its place in the stitched image.
namespace Rendario.Stitching.Types
{
    public class Tile
    {
        public Tile(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; internal set; }

        public int Column { get; internal set; }

        /// <summary>The tile's image file, relative to the tile set's image folder.</summary>
        public string ImageFileName { get; set; }

        /// <summary>The tile's place in pixels of the stitched image, from its registrations; null until the tiles are placed.</summary>
        public System.Drawing.PointF? Position { get; set; }
    }
}
