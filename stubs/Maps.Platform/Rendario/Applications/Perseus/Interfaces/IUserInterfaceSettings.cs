// Stand-in for the application core's settings of the main window.
using System.Windows;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IUserInterfaceSettings
    {
        Point LastWindowPosition { get; set; }
    }
}
