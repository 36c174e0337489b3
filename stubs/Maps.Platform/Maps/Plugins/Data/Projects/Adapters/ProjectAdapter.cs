// Stand-in for the plug-in framework's project adapter: shows a core project to plug-ins.
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Projects.Adapters
{
    public class ProjectAdapter
    {
        public ProjectAdapter(PerseusProject project)
        {
            Project = project;
        }

        public PerseusProject Project { get; }
    }
}
