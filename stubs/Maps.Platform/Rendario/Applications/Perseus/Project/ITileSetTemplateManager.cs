// Stand-in for the application core's template manager of a microscope plug-in.
using Rendario.Applications.Common.Utils;

namespace Rendario.Applications.Perseus.Project
{
    public interface ITileSetTemplateManager
    {
        /// <summary>The stage size (meters) of a tile set made from the template; null when unknown.</summary>
        System.Windows.Size? CalculateTileLayerTemplateSize(ITileSetTemplate template);
    }
}
