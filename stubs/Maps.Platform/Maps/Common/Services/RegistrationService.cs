// Stand-in for the plug-in framework's tile registration service: a tile set can be registered once it has acquired
// tiles and more than one tile.
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.Services
{
    public class RegistrationService : IRegistrationService
    {
        public bool CanRegister(TileLayer tileLayer)
        {
            return tileLayer != null && tileLayer.HasAcquiredTiles && tileLayer.Tiles.Length > 1;
        }
    }
}
