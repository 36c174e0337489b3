// Stand-in for the plug-in framework's image layer (the plug-in view of a core image layer).
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IImageLayer : IVisibleLayer
    {
    }
}
