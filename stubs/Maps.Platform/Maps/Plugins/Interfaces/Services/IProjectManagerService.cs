// Stand-in for the plug-in framework's project manager: the projects picked in the project history.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IProjectManagerService
    {
        IList<ProjectInfoAdapter> SelectedProjects { get; }
    }
}
