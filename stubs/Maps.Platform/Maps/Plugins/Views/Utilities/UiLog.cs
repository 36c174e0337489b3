// Stand-in for the plug-in framework's log of user actions: writes each action to the log.
using Maps.Plugins.Services;

namespace Maps.Plugins.Views.Utilities
{
    public static class UiLog
    {
        public static void LogUiAction(string action, string context)
        {
            Log.Info("UI action: " + action + " (" + context + ")");
        }

        public static void LogCommand(string commandName, object parameter, object viewModel)
        {
            Log.Info("UI command: " + commandName + (parameter == null ? string.Empty : "(" + parameter + ")") + " on " + viewModel?.GetType().Name);
        }
    }
}
