// Stand-in for the plug-in framework's tile layer adapter: shows a core tile layer to plug-ins as a tile set.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class TileLayerAdapter : MultiChannelVisibleLayerAdapter, ITileLayer
    {
        public TileLayerAdapter(TileLayer tileLayer)
            : base(tileLayer)
        {
            TileLayer = tileLayer;
            Tiles = new TileGrid(tileLayer);
        }

        public TileLayer TileLayer { get; }

        public int Columns => (int)TileLayer.Columns;

        public int Rows => (int)TileLayer.Rows;

        public ITileLayer.ITileGrid Tiles { get; }

        public TileAcquisitionOrder TileAcquisitionOrder => TileLayer.TileAcquisitionOrder;

        public int FirstPlaneIndex => TileLayer.FirstPlaneIndex;

        public int Planes => TileLayer.Planes;

        public void Reset() => TileLayer.Reset(MapsServices.GetService<IProjectService>()?.CurrentProject?.FileSystemLocation);

        public void TryRefreshGridMask() => TileLayer.VerifyMaskNeeded();

        private class TileGrid : ITileLayer.ITileGrid
        {
            private readonly TileLayer tileLayer;

            public TileGrid(TileLayer tileLayer)
            {
                this.tileLayer = tileLayer;
            }

            public ITile this[int column, int row] => tileLayer.Tiles[column, row];

            public IEnumerator<ITile> GetEnumerator() => tileLayer.Tiles.Cast<ITile>().GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
