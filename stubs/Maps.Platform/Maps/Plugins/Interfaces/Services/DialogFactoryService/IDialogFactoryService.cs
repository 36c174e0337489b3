// Stand-in for the plug-in framework's dialog factory: makes message box, custom content and progress dialogs.
using System;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public interface IDialogFactoryService
    {
        IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> CreateSimpleMessageBoxDialog(string title, string message, ButtonPreset buttons, DialogIcon icon);

        IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> CreateSimpleMessageBoxDialog(string title, ButtonPreset buttons, DialogIcon icon, string message);

        /// <summary>
        /// A dialog around a content view model. The alignment is the one of the buttons row (a
        /// HorizontalAlignment value); with useCustomButtons the preset adds no buttons, the caller adds its own.
        /// </summary>
        IMessageBoxDialogViewModel<T> CreateCustomContentDialog<T>(string title, T content, ButtonPreset buttons, Enum buttonsAlignment, bool useCustomButtons = false);

        IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string caption);
    }
}
