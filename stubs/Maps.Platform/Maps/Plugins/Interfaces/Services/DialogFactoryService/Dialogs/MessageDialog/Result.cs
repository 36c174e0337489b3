// Stand-in for the plug-in framework's dialog answer. Cancel comes first, so a dialog closed without an
// answer reports Cancel; the positive answer has one value under its names (OK, Ok, Okay, Yes): callers test
// Result.Ok after a Yes button and Result.Yes after an OK button.
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum Result
    {
        Cancel,
        OK,
        Ok = OK,
        Okay = OK,
        Yes = OK,
        No,
        OpenInOfflineViewer,
        Button1
    }
}
