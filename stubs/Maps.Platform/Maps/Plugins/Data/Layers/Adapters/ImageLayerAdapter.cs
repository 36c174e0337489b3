// Stand-in for the plug-in framework's image layer adapter: shows a core image layer (image, pyramid, large
// image) to plug-ins with its channels.
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class ImageLayerAdapter : MultiChannelVisibleLayerAdapter, IImageLayer
    {
        public ImageLayerAdapter(ImageLayerBase layer)
            : base(layer)
        {
        }
    }
}
