// Stand-in for the plug-in framework's automatic update. In place of an update server it watches a folder on this
// machine (named by a setting): an installer there (.exe) whose file version is newer than the program's is the
// new version, and Update runs it and then closes the program as closing its main window does (the program quits
// through its close request), so that the installer can replace its files.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Maps.Plugins.Interfaces.Services.AutoUpdateService
{
    public class AutoUpdater : IAutoUpdateService
    {
        private readonly string folder;
        private readonly Version currentVersion;
        private readonly FileSystemWatcher watcher;
        private string installer;

        public AutoUpdater(string folder, Version currentVersion)
        {
            this.folder = folder;
            this.currentVersion = currentVersion;
            if (Directory.Exists(folder))
            {
                watcher = new FileSystemWatcher(folder, "*.exe");
                watcher.Created += (s, e) => Check();
                watcher.Changed += (s, e) => Check();
                watcher.Deleted += (s, e) => Check();
                watcher.Renamed += (s, e) => Check();
                watcher.EnableRaisingEvents = true;
            }
            Check();
        }

        public bool IsUpdateReady => NewVersion != null;

        public Version NewVersion { get; private set; }

        public event EventHandler IsUpdateReadyChanged;

        public void Update()
        {
            if (installer == null)
            {
                throw new InvalidOperationException("No update is available.");
            }
            Process.Start(installer);
            CloseProgram();
        }

        private static void CloseProgram()
        {
            System.Windows.Application application = System.Windows.Application.Current;
            application?.Dispatcher.BeginInvoke(new Action(() => application.MainWindow?.Close()));
        }

        private void Check()
        {
            var newest = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.exe") : new string[0])
                .Select(file => new { File = file, Version = Version.TryParse(FileVersionInfo.GetVersionInfo(file).FileVersion, out Version version) ? version : null })
                .Where(candidate => candidate.Version != null && candidate.Version > currentVersion)
                .OrderByDescending(candidate => candidate.Version)
                .FirstOrDefault();
            bool wasReady = IsUpdateReady;
            installer = newest?.File;
            NewVersion = newest?.Version;
            if (wasReady != IsUpdateReady)
            {
                IsUpdateReadyChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
