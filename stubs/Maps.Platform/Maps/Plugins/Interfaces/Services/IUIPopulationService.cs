// Stand-in for the plug-in framework's registration of controls with the UI plug-in container.
namespace Maps.Plugins.Interfaces.Services
{
    public interface IUIPopulationService
    {
        void AddControl(IPluginDescriptor control);
    }
}
