// Stand-in for the plug-in framework's message dialog icons; the alternative names are one value each.
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum DialogIcon
    {
        None,
        Information,
        Info = Information,
        Question,
        QMark = Question,
        Warning,
        Error,
        StopSign = Error,
        Custom
    }
}
