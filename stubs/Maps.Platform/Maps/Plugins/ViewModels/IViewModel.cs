// Stand-in for the plug-in framework's view model interface: a view model that views bind to.
using System.ComponentModel;

namespace Maps.Plugins.ViewModels
{
    public interface IViewModel : INotifyPropertyChanged
    {
    }
}
