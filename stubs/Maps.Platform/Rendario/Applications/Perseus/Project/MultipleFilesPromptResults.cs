// Stand-in for the application core's answer of a file prompt: the button pressed and the chosen files.
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Rendario.Applications.Perseus.Project
{
    public class MultipleFilesPromptResults
    {
        public MultipleFilesPromptResults(Result result, IEnumerable<string> selectedFilenames)
        {
            Result = result;
            SelectedFilenames = new List<string>(selectedFilenames ?? new string[0]);
        }

        public Result Result { get; }

        public IList<string> SelectedFilenames { get; }
    }
}
