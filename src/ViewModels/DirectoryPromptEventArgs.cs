/*
 * Holds settable options for a folder prompt (description, root folder, starting path, new-folder
 * button), plus SelectedPath and Result, which can carry the outcome back.
 */
using System;

namespace Maps.UI.ViewModels
{
    public class DirectoryPromptEventArgs : EventArgs
    {
        public DirectoryPromptEventArgs()
        {
        }

        public string Description { get; set; }
        public Environment.SpecialFolder RootFolder { get; set; }
        public string SelectedPath { get; set; }
        public bool ShowNewFolderButton { get; set; }
        public PromptResult Result { get; set; }
    }
}
