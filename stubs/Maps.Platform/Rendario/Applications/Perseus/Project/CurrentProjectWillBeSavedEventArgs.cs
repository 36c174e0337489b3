// Stand-in for the application core's event arguments raised before the current project is saved.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class CurrentProjectWillBeSavedEventArgs : EventArgs
    {
        public CurrentProjectWillBeSavedEventArgs(PerseusProject currentProject, bool quietly)
        {
            CurrentProject = currentProject;
            Quietly = quietly;
        }

        public PerseusProject CurrentProject { get; }

        /// <summary>True when the save shows no dialog.</summary>
        public bool Quietly { get; }
    }
}
