// Stand-in for the plug-in framework's message that a plug-in's properties tab changed its status.
namespace Maps.Plugins.ViewModels.Messaging
{
    public class MainTabControlViewModelStatusChanged
    {
    }
}
