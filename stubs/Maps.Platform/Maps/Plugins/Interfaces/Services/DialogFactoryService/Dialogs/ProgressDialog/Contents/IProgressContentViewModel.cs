// Stand-in for the plug-in framework's progress dialog content: caption, activity description and percentage.
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public interface IProgressContentViewModel
    {
        string Caption { get; set; }

        string Description { get; set; }

        /// <summary>Percent done, 0 to 100.</summary>
        double Progress { get; set; }

        bool IsRemainingTimeEstimateVisible { get; set; }

        void UpdateProgress(double progress);
    }
}
