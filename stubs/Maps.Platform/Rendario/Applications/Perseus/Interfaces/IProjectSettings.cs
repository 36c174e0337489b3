// Stand-in for the application core's project settings.
using System;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IProjectSettings
    {
        /// <summary>The folder new projects are created in by default.</summary>
        string ProjectDataFolder { get; set; }

        /// <summary>The folder proposed when no project data folder is chosen.</summary>
        string DefaultProjectDataFolder { get; }

        /// <summary>The name of the project file inside a project folder.</summary>
        string ProjectDataFilename { get; }

        /// <summary>The name of the file inside a project folder that opens the project.</summary>
        string ProjectLaunchFilename { get; }

        string DefaultImportProjectFolder { get; set; }

        Guid DefaultHolderTypeGuid { get; set; }

        Color DefaultAnnotationColor { get; set; }

        Color DefaultSiteColor { get; set; }
    }
}
