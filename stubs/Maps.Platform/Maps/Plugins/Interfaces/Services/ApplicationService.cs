// Stand-in for the plug-in framework's view of the running program: its version and mode, the free space of the
// drive of its data folder, and the closing and project-change notices the core raises through it.
using System;
using System.IO;

namespace Maps.Plugins.Interfaces.Services
{
    public class ApplicationService : IApplicationService
    {
        private readonly string dataFolder;

        public ApplicationService(Version version, bool isOfflineViewer, string dataFolder)
        {
            Version = version;
            IsOfflineViewer = isOfflineViewer;
            this.dataFolder = dataFolder;
        }

        public Version Version { get; }

        public bool IsOfflineViewer { get; }

        /// <summary>The program has no offline plug-in of its own.</summary>
        public bool IsOfflinePlugin => false;

        public event EventHandler Closing;

        public event EventHandler CurrentProjectChanging;

        public long GetAvailableDiskSpace()
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dataFolder))).AvailableFreeSpace;
        }

        public void OnClosing()
        {
            Closing?.Invoke(this, EventArgs.Empty);
        }

        public void OnCurrentProjectChanging()
        {
            CurrentProjectChanging?.Invoke(this, EventArgs.Empty);
        }
    }
}
