// Stand-in for the plug-in framework's message box dialog: a content, a row of buttons and the commands that
// answer it.
using System.Collections.ObjectModel;
using System.Windows.Input;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents
{
    public interface IMessageBoxDialogViewModel<out T> : IDialogViewModel
    {
        T Content { get; }

        ObservableCollection<ButtonViewModel> Buttons { get; }

        IMapsCommand OkCommand { get; }

        IMapsCommand YesCommand { get; }

        IMapsCommand NoCommand { get; }

        IMapsCommand CancelCommand { get; }

        void AddCustomButton(string text, ICommand command, bool isDefault = false, bool isCancel = false, bool updateCanExecuteOnParentChange = true, string tooltip = null, string identifier = null);

        /// <summary>The same as the other overload: an accented button is a default one, the escape button a cancel one.</summary>
        void AddCustomButton(string text, ICommand command, string tooltip, string identificationSuffix, bool synchronousExecution = false, bool escapePressAction = false, bool isAccentedButton = false);
    }
}
