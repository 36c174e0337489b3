// Stand-in for the plug-in framework's tile set (the plug-in view of a core tile layer): a grid of tiles in one
// or more planes.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces
{
    public interface ITileLayer : IVisibleLayer
    {
        int Columns { get; }

        int Rows { get; }

        ITileGrid Tiles { get; }

        TileAcquisitionOrder TileAcquisitionOrder { get; }

        int FirstPlaneIndex { get; }

        int Planes { get; }

        /// <summary>Forgets every tile's images and acquisition.</summary>
        void Reset();

        /// <summary>Works out again which tiles a grid mask leaves out.</summary>
        void TryRefreshGridMask();

        /// <summary>The tiles of a tile set, by column and row.</summary>
        public interface ITileGrid : IEnumerable<ITile>
        {
            ITile this[int column, int row] { get; }
        }
    }
}
