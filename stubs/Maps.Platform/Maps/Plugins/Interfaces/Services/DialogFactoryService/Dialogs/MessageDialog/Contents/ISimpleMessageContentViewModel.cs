// Stand-in for the plug-in framework's content of a plain message box: its text and icon.
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents
{
    public interface ISimpleMessageContentViewModel
    {
        string Message { get; }

        DialogIcon Icon { get; }
    }
}
