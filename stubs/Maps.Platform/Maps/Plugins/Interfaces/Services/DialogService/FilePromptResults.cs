// Stand-in for the plug-in framework's file prompt answer: the user's choice, file and (1-based) filter.
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public class FilePromptResults
    {
        public FilePromptResults(Result result, string selectedFilename, int selectedFilterIndex)
        {
            Result = result;
            SelectedFilename = selectedFilename;
            SelectedFilterIndex = selectedFilterIndex;
        }

        public Result Result { get; }

        public string SelectedFilename { get; }

        public int SelectedFilterIndex { get; }
    }
}
