// Stand-in for the plug-in framework's service factory view of a service container.
namespace Maps.Plugins.Interfaces.Services
{
    public interface IServiceFactory
    {
        T GetService<T>() where T : class;
    }
}
