// Stand-in for the application core's adapter that shows a project history entry to plug-ins.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectInfoAdapter
    {
        private readonly ProjectInfo projectInfo;

        public ProjectInfoAdapter(ProjectInfo projectInfo)
        {
            this.projectInfo = projectInfo;
        }

        public Guid Guid => projectInfo.Guid;

        public string DisplayName => projectInfo.DisplayName;

        public string Description => projectInfo.Description;

        public string FileSystemLocation => projectInfo.FileSystemLocation;
    }
}
