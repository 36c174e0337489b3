// Stand-in for the stitcher's tile set: a grid of tiles that are made as they are first asked for, and the folder of their images.
using System.Collections.Generic;

namespace Rendario.Stitching.Types
{
    public class TileSet
    {
        public TileSet(string tileImageFolder)
        {
            TileImageFolder = tileImageFolder;
            Tiles = new TileGrid();
        }

        public string TileImageFolder { get; set; }

        public TileGrid Tiles { get; }

        public bool HasTile(int row, int column)
        {
            return Tiles.Contains(row, column);
        }

        public class TileGrid
        {
            private readonly Dictionary<(int, int), Tile> tiles = new Dictionary<(int, int), Tile>();

            public Tile this[int row, int column]
            {
                get
                {
                    if (!tiles.TryGetValue((row, column), out Tile tile))
                    {
                        tiles[(row, column)] = tile = new Tile(row, column);
                    }
                    return tile;
                }
            }

            /// <summary>The tiles made so far.</summary>
            public IEnumerable<Tile> All => tiles.Values;

            public bool Contains(int row, int column)
            {
                return tiles.ContainsKey((row, column));
            }

            internal void Move(Tile tile, int row, int column)
            {
                tiles.Remove((tile.Row, tile.Column));
                tile.Row = row;
                tile.Column = column;
                tiles[(row, column)] = tile;
            }
        }
    }
}
