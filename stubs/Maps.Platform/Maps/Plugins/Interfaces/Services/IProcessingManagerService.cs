// Stand-in for the plug-in framework's processing manager, which runs the background tasks of layers.
namespace Maps.Plugins.Interfaces.Services
{
    public interface IProcessingManagerService
    {
    }
}
