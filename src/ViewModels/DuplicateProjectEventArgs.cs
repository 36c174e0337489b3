/*
 * FromSameLocation is fixed at construction and Solution is settable;
 * PromptForDuplicateProjectSolution returns Solution, which stays at its default if no handler
 * sets it.
 */
using System;

namespace Maps.UI.ViewModels
{
    public class DuplicateProjectEventArgs : EventArgs
    {
        public DuplicateProjectEventArgs(bool fromSameLocation)
        {
            FromSameLocation = fromSameLocation;
        }

        public bool FromSameLocation { get; private set; }
        public DuplicateProjectSolution Solution { get; set; }
    }
}
