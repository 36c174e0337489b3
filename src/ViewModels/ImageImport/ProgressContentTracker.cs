/*
 * Adapts a progress dialog's content view model to IProgressTracker. Import code can then report
 * text and progress without knowing about the dialog: messages go to the caption and progress
 * values go to the content's own progress update.
 */
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

namespace Maps.UI.ViewModels.ImageImport
{
    public class ProgressContentTracker : IProgressTracker
    {
        private readonly IProgressContentViewModel progressContentViewModel;

        public ProgressContentTracker(IProgressContentViewModel progressContentViewModel)
        {
            this.progressContentViewModel = progressContentViewModel;
        }

        public void UpdateMessage(string message)
        {
            this.progressContentViewModel.Caption = message;
        }

        public void UpdateProgress(double progress)
        {
            // The remaining-time estimate is made visible on the first progress report, so it
            // stays hidden while only messages have been sent.
            this.progressContentViewModel.IsRemainingTimeEstimateVisible = true;
            this.progressContentViewModel.UpdateProgress(progress);
        }
    }
}
