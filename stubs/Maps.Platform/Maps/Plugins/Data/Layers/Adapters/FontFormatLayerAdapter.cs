// Stand-in for the plug-in framework's adapter of a layer that draws text in its own font (measurements): the
// font is the layer's own.
using Maps.Common.Types;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class FontFormatLayerAdapter : VisibleLayerAdapter, IFontFormatLayer
    {
        public FontFormatLayerAdapter(IVisibleLayer layer)
            : base(layer)
        {
        }

        public FontFormat FontFormat
        {
            get => ((IFontFormatLayer)VisibleLayer).FontFormat;
            set => ((IFontFormatLayer)VisibleLayer).FontFormat = value;
        }
    }
}
