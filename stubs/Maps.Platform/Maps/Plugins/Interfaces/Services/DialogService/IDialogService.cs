// Stand-in for the plug-in framework's dialog service: shows prompts and dialogs and returns the user's answers.
// Its members use no WPF type, so a stand-in answering them can run without WPF.
using System;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        Result ShowMessage(string caption, string message, ButtonPreset buttons = ButtonPreset.OK, DialogIcon icon = DialogIcon.None);

        /// <summary>Tells the user about an error; with eventLog it is logged too.</summary>
        void ShowUnexpectedError(string message, Exception exception, bool eventLog = false);

        /// <summary>
        /// Shows a dialog view model: a message box or custom content dialog until it is answered, a progress dialog
        /// or any other view model without waiting.
        /// </summary>
        void ShowCustomDialog(object viewModel);

        /// <summary>Shows a view model under a title until the user closes it; with translate the title is a translation key.</summary>
        void ShowCustomContentDialog(string title, object viewModel, bool translate);

        /// <summary>Shows a progress dialog without cancel button; disposing it closes it.</summary>
        IWaitingDialog ShowWaitingDialog(string title, string message);

        /// <summary>With translate the title and prompt are translation keys.</summary>
        StringPromptResults PromptForString(string title, string prompt, string defaultValue = "", bool translate = false);

        /// <summary>The initial colour is a System.Windows.Media.Color; so is the answer's.</summary>
        ColorPromptResults PromptForColor(object initialColor);

        DirectoryPromptResults PromptForDirectory(string initialPath, string description, bool showNewFolderButton, Environment.SpecialFolder rootFolder);

        FilePromptResults PromptForOpenFile(string title = null, string initialDirectory = null, string defaultFileName = null, string filter = null, string defaultExtension = null);

        MultipleFilesPromptResults PromptForOpenMultipleFiles(string title, string initialDirectory, string defaultFileName, string filter, string defaultExtension);

        /// <summary>The filter index is 1-based; null lets the dialog choose.</summary>
        FilePromptResults PromptForSaveFile(string title = null, string initialDirectory = null, string defaultFileName = null, string filter = null, string defaultExtension = null, bool overwritePromt = true, int? filterIndex = null);
    }
}
