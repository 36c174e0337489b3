// Stand-in for the plug-in framework's project manager: the project service's current project, and the projects
// picked in the project history.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class ProjectManagerService : IProjectManagerService
    {
        private readonly IProjectService projectService;

        public ProjectManagerService(IProjectService projectService)
        {
            this.projectService = projectService;
        }

        public PerseusProject CurrentProject => projectService.CurrentProject;

        public IList<ProjectInfoAdapter> SelectedProjects { get; } = new ObservableCollection<ProjectInfoAdapter>();
    }
}
