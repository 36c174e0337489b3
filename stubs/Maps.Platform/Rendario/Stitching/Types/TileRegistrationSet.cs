// Stand-in for the stitcher's registrations of a tile set's neighbouring tiles: one registration a pair of side-by-side
// or stacked tiles, kept as the offset of the right (lower) tile to the left (upper) one.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Stitching.Types
{
    public class TileRegistrationSet
    {
        private readonly Dictionary<(int Row, int Column, AdjacentPosition Position), TileRegistration> registrations = new Dictionary<(int, int, AdjacentPosition), TileRegistration>();

        /// <summary>The registrations by the left (upper) tile of their pair and the place of the other tile, Right or Bottom.</summary>
        public IEnumerable<KeyValuePair<(int Row, int Column, AdjacentPosition Position), TileRegistration>> All => registrations;

        /// <summary>Records the offset of the tile at the given place (Right or Bottom) of the tile at row and column.</summary>
        public void Add(int row, int column, AdjacentPosition position, TileRegistration registration)
        {
            registrations[(row, column, position)] = registration;
        }

        public bool ContainsRegistration(Tile tile, AdjacentPosition position)
        {
            return Find(tile.Row, tile.Column, position) != null;
        }

        /// <summary>The offset of the tile to its neighbour at the given place.</summary>
        public TileRegistration GetRegistration(AdjacentPosition position, Tile tile)
        {
            return Find(tile.Row, tile.Column, position) ?? throw new KeyNotFoundException($"Tile {tile.Row},{tile.Column} has no registration to its {position} neighbour.");
        }

        public IDictionary<AdjacentPosition, TileRegistration> GetNeighborRegistrationsToTile(TileKey key)
        {
            var neighbours = new Dictionary<AdjacentPosition, TileRegistration>();
            foreach (AdjacentPosition position in new[] { AdjacentPosition.Left, AdjacentPosition.Top, AdjacentPosition.Right, AdjacentPosition.Bottom })
            {
                TileRegistration registration = Find(key.Row, key.Column, position);
                if (registration != null)
                {
                    neighbours[position] = registration;
                }
            }
            return neighbours;
        }

        private TileRegistration Find(int row, int column, AdjacentPosition position)
        {
            TileRegistration registration;
            switch (position)
            {
                case AdjacentPosition.Left:
                    return registrations.TryGetValue((row, column - 1, AdjacentPosition.Right), out registration) ? registration : null;
                case AdjacentPosition.Top:
                    return registrations.TryGetValue((row - 1, column, AdjacentPosition.Bottom), out registration) ? registration : null;
                case AdjacentPosition.Right:
                case AdjacentPosition.Bottom:
                    return registrations.TryGetValue((row, column, position), out registration) ? registration.Inverse : null;
                default:
                    return null;
            }
        }
    }
}
