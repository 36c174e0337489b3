// Stand-in for the plug-in framework's MVVM helper: finds a command property on an element's data context.
using System.Windows;
using System.Windows.Input;

namespace Maps.Plugins.Interfaces
{
    public static class MvvmHelper
    {
        public static ICommand TryGetCommandOfDataContext(FrameworkElement element, string commandName)
        {
            object dataContext = element?.DataContext;
            return dataContext?.GetType().GetProperty(commandName)?.GetValue(dataContext) as ICommand;
        }
    }
}
