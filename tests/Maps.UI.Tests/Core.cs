using System;
using System.IO;
using Maps.Common.Services;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;

// The tests share one core (its open project and selection), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maps.UI.Tests
{
    /// <summary>
    /// The stand-in core, made once for all tests as the program makes it, with its data in a new
    /// temporary folder.
    /// </summary>
    internal static class Core
    {
        static Core()
        {
            PerseusApplication.DataFolder = Path.Combine(Path.GetTempPath(), "Maps.UI.Tests", Guid.NewGuid().ToString("N"));
            Application = new PerseusApplication(false, false);
            Application.Initialize();
        }

        public static PerseusApplication Application { get; }

        public static IProjectService Projects => MapsServices.GetService<IProjectService>();

        /// <summary>A new project (made by the core, in the data folder) that is not opened.</summary>
        public static PerseusProject NewProject(string name, string description = null)
        {
            string folder = Path.Combine(PerseusApplication.DataFolder, "Projects");
            Directory.CreateDirectory(folder);
            return Projects.NewProject(name, description, folder, Guid.Empty, false, true);
        }
    }
}
