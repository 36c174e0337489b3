/*
 * OnFiducialPrompt fills the fiducial view model, retry flag and info text when it raises
 * FiducialPrompt.
 */
using System;

namespace Maps.UI.ViewModels
{
    public class FiducialPromptEventArgs : EventArgs
    {
        public HolderFiducialViewModel FiducialViewModel { get; set; }
        public bool RetryPrompt { get; set; }
        public string InfoText { get; set; }
    }
}
