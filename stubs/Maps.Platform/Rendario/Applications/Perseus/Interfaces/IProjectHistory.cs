// Stand-in for the application core's project history setting: the projects known to the application, latest first.
using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IProjectHistory
    {
        ObservableCollection<ProjectInfo> Projects { get; }
    }
}
