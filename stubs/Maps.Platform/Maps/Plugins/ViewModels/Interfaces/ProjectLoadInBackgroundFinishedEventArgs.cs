// Stand-in for the plug-in framework's end of a background project load: the error, if the load failed.
using System;

namespace Maps.Plugins.ViewModels.Interfaces
{
    public class ProjectLoadInBackgroundFinishedEventArgs : EventArgs
    {
        public ProjectLoadInBackgroundFinishedEventArgs(Exception exception = null)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
