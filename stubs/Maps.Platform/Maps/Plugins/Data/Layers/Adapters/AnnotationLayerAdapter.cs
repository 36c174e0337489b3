// Stand-in for the plug-in framework's annotation layer adapter: shows a core annotation layer and its font to
// plug-ins.
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class AnnotationLayerAdapter : FontFormatLayerAdapter, IAnnotationLayer
    {
        public AnnotationLayerAdapter(AnnotationLayer layer)
            : base(layer)
        {
        }
    }
}
