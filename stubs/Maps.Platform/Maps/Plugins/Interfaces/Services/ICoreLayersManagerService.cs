// Stand-in for the plug-in framework's creation of core layers in the current project.
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ICoreLayersManagerService
    {
        TileLayer CreateNewTileLayer(TileLayerCreationParameters parameters);
    }
}
