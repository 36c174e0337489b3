// Stand-in for the plug-in framework's text prompt answer: the user's choice and text.
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public class StringPromptResults
    {
        public StringPromptResults(Result result, string value)
        {
            Result = result;
            Value = value;
        }

        public Result Result { get; }

        public string Value { get; }
    }
}
