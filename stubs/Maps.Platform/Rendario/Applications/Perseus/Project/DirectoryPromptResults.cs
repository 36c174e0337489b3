// Stand-in for the application core's answer of a folder prompt: the button pressed and the chosen folder.
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Rendario.Applications.Perseus.Project
{
    public class DirectoryPromptResults
    {
        public DirectoryPromptResults(Result result, string selectedPath)
        {
            Result = result;
            SelectedPath = selectedPath;
        }

        public Result Result { get; }

        public string SelectedPath { get; }
    }
}
