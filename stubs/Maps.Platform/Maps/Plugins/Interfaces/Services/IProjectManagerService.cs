// Stand-in for the plug-in framework's project manager: the current project and the projects picked in the
// project history.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IProjectManagerService
    {
        PerseusProject CurrentProject { get; }

        IList<ProjectInfoAdapter> SelectedProjects { get; }
    }
}
