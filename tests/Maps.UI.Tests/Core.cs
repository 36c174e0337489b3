using System;
using System.IO;
using System.Threading;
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
            // Made outside xunit's synchronization context, which runs posted work on pool threads at once; the
            // program's dispatcher runs it in order, as the core's dispatcher does without a context (in place).
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            Application = new PerseusApplication(false, false);
            Application.Initialize();
            SynchronizationContext.SetSynchronizationContext(context);
        }

        public static PerseusApplication Application { get; }

        /// <summary>The core's data folder; reading it here makes the core first.</summary>
        public static string DataFolder => PerseusApplication.DataFolder;

        public static IProjectService Projects => MapsServices.GetService<IProjectService>();

        /// <summary>A new project (made by the core, in the data folder) that is not opened.</summary>
        public static PerseusProject NewProject(string name, string description = null)
        {
            string folder = Path.Combine(DataFolder, "Projects");
            Directory.CreateDirectory(folder);
            return Projects.NewProject(name, description, folder, Guid.Empty, false, true);
        }
    }
}
