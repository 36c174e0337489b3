// Stand-in for the simulated microscope's template manager: the plug-in side's view of a template carries no geometry, so it can't size a tile set.
using Rendario.Applications.Common.Utils;

namespace Rendario.Applications.Perseus.Project
{
    public class TileSetTemplateManager : ITileSetTemplateManager
    {
        public System.Windows.Size? CalculateTileLayerTemplateSize(ITileSetTemplate template)
        {
            return null;
        }
    }
}
