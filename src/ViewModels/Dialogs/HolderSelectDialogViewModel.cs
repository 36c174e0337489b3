/*
 * Shows a holder selection view inside an OK/Cancel message dialog, passing an optional holder
 * filter to the content. When the user presses OK, the content must confirm the change before the
 * dialog may close.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog;
using System;

namespace Maps.UI.ViewModels.Dialogs
{
    public class HolderSelectDialogViewModel : MessageDialogViewModel<HolderSelectViewModel>
    {
        public HolderSelectDialogViewModel(Func<IHolderInfo, bool> holderFilter = null)
        {
            Content = new HolderSelectViewModel(holderFilter);
            Title = translationService.Translate("HolderSelectionDialog.Title", new object[] { });
            SetButtonPreset(ButtonPreset.OKCancel);
        }

        public override void Close()
        {
            // Returning without calling base.Close keeps the dialog open when the content refuses
            // the change. Any result other than OK closes without asking.
            if (Result == Result.OK && !Content.ConfirmChange())
            {
                return;
            }
            base.Close();
        }
    }
}
