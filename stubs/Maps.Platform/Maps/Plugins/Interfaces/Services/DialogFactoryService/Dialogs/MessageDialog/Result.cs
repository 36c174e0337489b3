// Stand-in for the plug-in framework's dialog answer. Cancel comes first, so a dialog closed without an
// answer reports Cancel; the differently spelled OK names are one value.
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum Result
    {
        Cancel,
        OK,
        Ok = OK,
        Okay = OK,
        Yes,
        No,
        OpenInOfflineViewer,
        Button1
    }
}
