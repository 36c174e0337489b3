// Stand-in for the plug-in framework's job queue busy flag: tells whether the job queue is working.
using System;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public interface IJobQueueIsBusyService
    {
        bool JobQueueIsBusy { get; }

        event EventHandler JobQueueIsBusyChanged;
    }
}
