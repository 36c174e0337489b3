// Stand-in for the plug-in framework's tile registration service: a tile set can be registered once it has acquired
// tiles and more than one tile; registering marks each acquired tile registered, valid towards its acquired neighbours.
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Maps.Common.Services
{
    public class RegistrationService : IRegistrationService
    {
        public bool CanRegister(TileLayer tileLayer)
        {
            return tileLayer != null && tileLayer.HasAcquiredTiles && tileLayer.Tiles.Length > 1;
        }

        public void Register(TileLayer tileLayer, int channelIndex, StitchingProfile profile)
        {
            tileLayer.ReferenceChannelIndex = channelIndex < 0 ? tileLayer.ReferenceChannelIndex : channelIndex;
            foreach (TileData tile in tileLayer.Tiles)
            {
                if (tile.Acquired)
                {
                    tile.RegistrationDetails = new TileRegistrationDetails
                    {
                        IsRegistered = true,
                        IsValid = true,
                        TopRegistrationIsValid = Acquired(tileLayer, tile.Column, tile.Row - 1),
                        RightRegistrationIsValid = Acquired(tileLayer, tile.Column + 1, tile.Row),
                        BottomRegistrationIsValid = Acquired(tileLayer, tile.Column, tile.Row + 1),
                        LeftRegistrationIsValid = Acquired(tileLayer, tile.Column - 1, tile.Row)
                    };
                }
            }
        }

        private static bool Acquired(TileLayer tileLayer, int column, int row)
        {
            return column >= 0 && row >= 0 && column < tileLayer.Columns && row < tileLayer.Rows && tileLayer.Tiles[column, row].Acquired;
        }
    }
}
