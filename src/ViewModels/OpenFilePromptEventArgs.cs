/*
 * Holds settable options for an open-file prompt, plus fields for the selected file or files and
 * the PromptResult.
 */
using System;

namespace Maps.UI.ViewModels
{
    public class OpenFilePromptEventArgs : EventArgs
    {
        public OpenFilePromptEventArgs()
        {
            // Starts at 1, the first entry of Filter, because file dialog filter indices count
            // from one.
            FilterIndex = 1;
        }

        public string InitialDirectory { get; set; }
        public string Filter { get; set; }
        public int FilterIndex { get; set; }
        public string Title { get; set; }
        public string DefaultFilename { get; set; }
        public string DefaultExt { get; set; }
        public bool Multiselect { get; set; }
        public string SelectedFilename { get; set; }
        public string[] SelectedFilenames { get; set; }
        public PromptResult Result { get; set; }
    }
}
