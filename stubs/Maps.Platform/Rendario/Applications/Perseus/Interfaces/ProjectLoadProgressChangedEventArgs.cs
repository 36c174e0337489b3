// Stand-in for the application core's event arguments reporting the progress of a project load.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectLoadProgressChangedEventArgs : EventArgs
    {
        public ProjectLoadProgressChangedEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage { get; }
    }
}
