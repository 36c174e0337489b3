// Stand-in for the application core's entry of the project history: a project's name, description, GUID and folder.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectInfo
    {
        public Guid Guid { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string FileSystemLocation { get; set; }
    }
}
