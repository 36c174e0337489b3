// Stand-in for the plug-in framework's dialog factory: makes the dialog view models; showing them is the
// dialog service's work.
using System;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.ProgressDialog;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public class DialogFactory : IDialogFactoryService
    {
        public IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> CreateSimpleMessageBoxDialog(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            return new MessageDialogViewModel<ISimpleMessageContentViewModel>(title, new SimpleMessageContentViewModel(message, icon), buttons);
        }

        public IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> CreateSimpleMessageBoxDialog(string title, ButtonPreset buttons, DialogIcon icon, string message)
        {
            return CreateSimpleMessageBoxDialog(title, message, buttons, icon);
        }

        /// <summary>
        /// buttonsAlignment is not read in this stub, though the interface names it the alignment
        /// of the buttons row.
        /// </summary>
        public IMessageBoxDialogViewModel<T> CreateCustomContentDialog<T>(string title, T content, ButtonPreset buttons, Enum buttonsAlignment, bool useCustomButtons = false)
        {
            return new MessageDialogViewModel<T>(title, content, useCustomButtons ? ButtonPreset.Custom : buttons);
        }

        public IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string caption)
        {
            return new ProgressDialogViewModel(title, caption);
        }
    }
}
