/*
 * Shows a popup each time the processing job director reports a finished job. The handler runs
 * through the dispatcher service and adds a link only for stitch jobs whose result is not imported
 * into the project. Clicking that link opens the stitched file, or its folder when the file is
 * missing at completion time. Dispose unsubscribes from the director once; the class has no
 * finalizer.
 */
using System;
using System.Diagnostics;
using System.IO;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.NotificationPopupService;

namespace Maps.UI.ViewModels.JobControlViewModels
{
    /// <summary>
    /// Produces a popup once a processing job is complete.
    /// </summary>
    public class ProcessingJobCompleteNotificationViewModel : IDisposable
    {
        private bool disposedValue;
        private IProcessingJobDirector processingJobDirector;

        public ProcessingJobCompleteNotificationViewModel(IProcessingJobDirector processingJobDirector)
        {
            this.processingJobDirector = processingJobDirector;
            // The subscription keeps this object reachable from the director until Dispose removes
            // it.
            this.processingJobDirector.JobCompleted += this.ProcessingJobDirector_JobCompleted;
        }

        private void ProcessingJobDirector_JobCompleted(object sender, JobEventArgs e)
        {
            var dispatcherService = MapsServices.GetService<Maps.Plugins.Interfaces.Services.IDispatcherService>();
            // The popup is built inside the dispatcher service's Invoke, not directly on the
            // thread that raised JobCompleted.
            dispatcherService.Invoke(new Action(() => {
                ShowJobCompletedPopup(e);
            }));
        }

        private void ShowJobCompletedPopup(JobEventArgs e)
        {
            try
            {
                string linkCaption = null;
                Action clickAction = null;
                // Any other job, including a stitch job imported into the project, gets a popup
                // with no link caption and no click action.
                if (e.Job is StitchJob stitchJob && !stitchJob.ImportPyramidToProject)
                {
                    // Existence is checked when the job completes, not when the link is clicked.
                    if (File.Exists(stitchJob.TargetFilename))
                    {
                        linkCaption = "Click to open Image";
                        clickAction = () => this.OpenImage(stitchJob.TargetFilename);
                    }
                    else
                    {
                        linkCaption = "Click to open Directory";
                        clickAction = () => this.OpenImage(Path.GetDirectoryName(stitchJob.TargetFilename));
                    }
                }
                var notificationPopupService = MapsServices.GetService<INotificationPopupService>();
                notificationPopupService.Show("Job Completed", e.Job.DisplayName, linkCaption, clickAction);
            }
            catch (Exception exception)
            {
                // Failures are logged and not rethrown, so a broken popup does not escape into the
                // dispatcher call.
                Maps.Plugins.Services.Log.Error("Error showing job completed popup", exception);
            }
        }

        private void OpenImage(string targetFilename)
        {
            try
            {
                // If starting the file or folder throws, the user gets an error message box and
                // the exception is logged.
                Process.Start(targetFilename);
            }
            catch (Exception e)
            {
                MapsServices.GetService<IDialogService>().ShowMessage("Open Image Failed", e.Message, ButtonPreset.OK, Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Error);
                Maps.Plugins.Services.Log.Error("Error opening stitched image from the notification popup", e);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls harmless, and the handler is removed only
            // on the disposing path.
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.processingJobDirector.JobCompleted -= this.ProcessingJobDirector_JobCompleted;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
