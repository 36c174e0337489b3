// Stand-in for the plug-in framework's job queue busy flag: the job queue sets it and it raises its event on each change.
using System;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public class JobQueueIsBusyService : IJobQueueIsBusyService
    {
        private bool jobQueueIsBusy;

        public event EventHandler JobQueueIsBusyChanged;

        public bool JobQueueIsBusy
        {
            get => jobQueueIsBusy;
            set
            {
                if (jobQueueIsBusy != value)
                {
                    jobQueueIsBusy = value;
                    JobQueueIsBusyChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
