// Stand-in for the plug-in framework's automatic update. In place of an update server it watches a folder on this
// machine (named by a setting): an installer there (.exe) whose file version is newer than the program's is the
// new version, and Update closes the program as closing its main window does (the program quits through its close
// request) and runs the installer once the program has exited, so that it can replace its files.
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
            string file = installer;
            System.Windows.Application application = System.Windows.Application.Current;
            System.Windows.ExitEventHandler start = (s, e) => Process.Start(file);
            application.Exit += start;
            application.Dispatcher.BeginInvoke(new Action(() =>
            {
                application.MainWindow?.Close();
                // An accepted quit closes the window through the close it has posted by now, so before this check; a
                // refused one (a job runs, an import is kept) leaves it shown, and then no later quit starts the installer.
                application.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (application.MainWindow?.IsVisible == true)
                    {
                        application.Exit -= start;
                    }
                }));
            }));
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
