// Stand-in for a microscope plug-in's template manager: sizes a tile set made from a template by the template's grid.
using Maps.Plugins.Data.Layers.Adapters;
using Rendario.Applications.Common.Utils;

namespace Rendario.Applications.Perseus.Project
{
    public class TileSetTemplateManager : ITileSetTemplateManager
    {
        public System.Windows.Size? CalculateTileLayerTemplateSize(ITileSetTemplate template)
        {
            var tileLayer = (template as TileSetTemplateAdapter)?.Template.TileLayer;
            if (tileLayer == null)
            {
                return null;
            }

            // The grid's columns and rows of tiles, overlapping as the template says, in meters.
            return new System.Windows.Size(tileLayer.TotalHfw.Meters, tileLayer.TotalVfw.Meters);
        }
    }
}
