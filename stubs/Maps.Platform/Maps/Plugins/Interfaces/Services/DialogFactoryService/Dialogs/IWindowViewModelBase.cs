// Stand-in for the plug-in framework's view model of a window: whether the user may close the window now.
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public interface IWindowViewModelBase
    {
        bool AllowClosing { get; }
    }
}
