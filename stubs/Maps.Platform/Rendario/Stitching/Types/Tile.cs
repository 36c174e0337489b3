// Stand-in for the stitcher's tile of a tile set: its place in the grid and its image file.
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
    }
}
