// Stand-in for the plug-in framework's message dialog button sets; the differently spelled OK and OK/Cancel
// names are one value each.
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum ButtonPreset
    {
        /// <summary>No buttons of the preset; a message box shows one OK button.</summary>
        None,
        OK,
        Ok = OK,
        Okay = OK,
        OKOnly = OK,
        OKCancel,
        OkCancel = OKCancel,
        /// <summary>OK and Cancel.</summary>
        Cancel,
        /// <summary>Cancel before OK.</summary>
        CancelAndOk,
        YesNo,
        YesNoCancel,
        YesNoOpenInViewerCancel,
        Close,
        /// <summary>A default button answering Button1 and a cancel button.</summary>
        Cancel0Button2,
        /// <summary>No buttons: the caller adds its own.</summary>
        Custom,
        NoButtons
    }
}
