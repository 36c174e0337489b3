// Stand-in for the plug-in framework's plain message box content: keeps the message and its icon.
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog.Contents
{
    public class SimpleMessageContentViewModel : ISimpleMessageContentViewModel
    {
        public SimpleMessageContentViewModel(string message, DialogIcon icon)
        {
            Message = message;
            Icon = icon;
        }

        public string Message { get; }

        public DialogIcon Icon { get; }

        public override string ToString() => Message;
    }
}
