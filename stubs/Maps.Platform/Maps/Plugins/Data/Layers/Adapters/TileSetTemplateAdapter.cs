// Stand-in for the plug-in framework's tile set template adapter: shows a core tile set template to plug-ins.
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class TileSetTemplateAdapter : ITileSetTemplate
    {
        public TileSetTemplateAdapter(TileSetTemplate template)
        {
            Template = template;
        }

        public TileSetTemplate Template { get; }
    }
}
