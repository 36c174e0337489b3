// Stand-in for the application core's event arguments of a finished save of the current project.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class CurrentProjectHasBeenSavedEventArgs : EventArgs
    {
        public CurrentProjectHasBeenSavedEventArgs(bool quietly, bool screenshotToTake)
        {
            Quietly = quietly;
            ScreenshotToTake = screenshotToTake;
        }

        /// <summary>True when the save shows no dialog.</summary>
        public bool Quietly { get; }

        /// <summary>True when the project history screenshot should be taken now.</summary>
        public bool ScreenshotToTake { get; }
    }
}
