// Stand-in for the plug-in framework's progress receiver that long operations report to.
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public interface IProgressTracker
    {
        void UpdateMessage(string message);

        void UpdateProgress(double progress);
    }
}
