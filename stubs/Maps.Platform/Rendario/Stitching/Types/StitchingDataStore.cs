// Stand-in for the stitcher's data of a tile layer: its tile set (null until tiles are aligned) and the tiles' registrations.
namespace Rendario.Stitching.Types
{
    public class StitchingDataStore
    {
        public object SyncObject { get; } = new object();

        public TileSet TileSet { get; set; }

        public TileRegistrationSet Registrations { get; } = new TileRegistrationSet();

        /// <summary>Moves the tile at a grid place that has the given image to another place and image name.</summary>
        public void MoveTile(int row, int column, string imageFileName, int newRow, int newColumn, string newImageFileName)
        {
            lock (SyncObject)
            {
                if (TileSet == null || !TileSet.HasTile(row, column))
                {
                    return;
                }
                Tile tile = TileSet.Tiles[row, column];
                if (tile.ImageFileName == imageFileName)
                {
                    TileSet.Tiles.Move(tile, newRow, newColumn);
                    tile.ImageFileName = newImageFileName;
                }
            }
        }
    }
}
