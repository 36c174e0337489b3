// Stand-in for the plug-in framework's project manager: keeps the projects picked in the project history.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    public class ProjectManagerService : IProjectManagerService
    {
        public IList<ProjectInfoAdapter> SelectedProjects { get; } = new ObservableCollection<ProjectInfoAdapter>();
    }
}
