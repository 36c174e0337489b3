// Stand-in for the plug-in framework's static dialog factory: passes each call to the registered dialog factory.
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

namespace Maps.Plugins.Services
{
    public static class DialogFactoryService
    {
        public static IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> CreateSimpleMessageBoxDialog(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            return MapsServices.GetService<IDialogFactoryService>().CreateSimpleMessageBoxDialog(title, message, buttons, icon);
        }

        public static IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string caption)
        {
            return MapsServices.GetService<IDialogFactoryService>().CreateProgressDialog(title, caption);
        }
    }
}
