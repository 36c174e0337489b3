// Stand-in for the application core's event arguments of the start of a project load; the handler it carries
// cancels the load.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectLoadBeginEventArgs : EventArgs
    {
        public ProjectLoadBeginEventArgs(EventHandler<ProjectLoadBeginEventArgs> cancelHandler)
        {
            CancelHandler = cancelHandler;
        }

        public EventHandler<ProjectLoadBeginEventArgs> CancelHandler { get; }
    }
}
