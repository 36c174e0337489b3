// Stand-in for the plug-in framework's command interface.
using System.Windows.Input;

namespace Maps.Plugins.Interfaces
{
    public interface IMapsCommand : ICommand
    {
        void RaiseCanExecuteChanged();
    }
}
