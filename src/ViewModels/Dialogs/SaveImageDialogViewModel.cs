/*
 * Shows a "Screenshot saved" message dialog with the Close button preset, and starts a
 * seven-second timer on its first button each time ShowDialog is called.
 */
using System;
using System.Linq;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

namespace Maps.UI.ViewModels.Dialogs
{
    public class SaveImageDialogViewModel : MessageDialogViewModel<SaveImageDialogContentViewModel>
    {
        public SaveImageDialogViewModel()
        {
            Content = new SaveImageDialogContentViewModel();
            Title = "Screenshot saved";
            SetButtonPreset(ButtonPreset.Close);
        }

        /// <summary>
        /// Buttons is filled by SetButtonPreset in the constructor, so First has a button to pick;
        /// LINQ First throws on an empty sequence.
        /// </summary>
        public Result ShowDialog()
        {
            // Start close timer.
            this.Buttons.First().StartTimer(TimeSpan.FromSeconds(7));
            return base.ShowDialog();
        }
    }
}
