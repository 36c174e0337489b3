// Stand-in for the plug-in framework's layer action panel: the layer it acts on.
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayerActionPanelService
    {
        ILayer SelectedLayer { get; set; }
    }
}
