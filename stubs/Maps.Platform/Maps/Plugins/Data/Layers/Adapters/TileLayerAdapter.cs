// Stand-in for the plug-in framework's tile layer adapter: shows a core tile layer to plug-ins as a tile layer.
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class TileLayerAdapter : ITileLayer
    {
        public TileLayerAdapter(TileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public TileLayer TileLayer { get; }
    }
}
