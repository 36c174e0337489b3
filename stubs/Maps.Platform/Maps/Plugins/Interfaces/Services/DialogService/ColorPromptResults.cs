// Stand-in for the plug-in framework's colour prompt answer: the user's choice and colour.
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public class ColorPromptResults
    {
        public ColorPromptResults(Result result, System.Windows.Media.Color color)
        {
            Result = result;
            Color = color;
        }

        public Result Result { get; }

        public System.Windows.Media.Color Color { get; }
    }
}
