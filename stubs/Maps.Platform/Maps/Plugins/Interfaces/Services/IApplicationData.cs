// Stand-in for the plug-in framework's data handed to an application state when it begins.
namespace Maps.Plugins.Interfaces.Services
{
    public interface IApplicationData
    {
    }
}
