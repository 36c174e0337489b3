// Stand-in for the application core's event arguments of a change of the current project.
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class CurrentProjectChangedEventArgs : EventArgs
    {
        public CurrentProjectChangedEventArgs(PerseusProject currentProject, PerseusProject previousProject)
        {
            CurrentProject = currentProject;
            PreviousProject = previousProject;
        }

        public PerseusProject CurrentProject { get; }

        public PerseusProject PreviousProject { get; }
    }
}
