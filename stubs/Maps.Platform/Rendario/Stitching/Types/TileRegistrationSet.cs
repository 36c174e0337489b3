// Stand-in for the stitcher's registrations of a tile set's neighbouring tiles. Registering tiles is the core's image work, which the stand-in does not do, so the set stays empty.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Stitching.Types
{
    public class TileRegistrationSet
    {
        public bool ContainsRegistration(Tile tile, AdjacentPosition position)
        {
            return false;
        }

        public TileRegistration GetRegistration(AdjacentPosition position, Tile tile)
        {
            throw new KeyNotFoundException($"Tile {tile.Row},{tile.Column} has no registration to its {position} neighbour.");
        }

        public IDictionary<AdjacentPosition, TileRegistration> GetNeighborRegistrationsToTile(TileKey key)
        {
            return new Dictionary<AdjacentPosition, TileRegistration>();
        }
    }
}
