using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace Maps.UI
{
    /// <summary>
    /// The start: reads the command line and shows the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The views take their shared resources (sizes, brushes, styles) from the theme.
            Resources.MergedDictionaries.Add(UnifiedUI.Theme.UnifiedUIStyle.GetStyle());

            bool startOfflineViewer = e.Args.Contains("-offlineviewer", StringComparer.OrdinalIgnoreCase);
            bool isLaunchedByUIAutomation = e.Args.Contains("-uiautomation", StringComparer.OrdinalIgnoreCase);
            int projectIndex = Array.FindIndex(e.Args, a => string.Equals(a, "-project", StringComparison.OrdinalIgnoreCase));
            string projectFolderPath = projectIndex >= 0 && projectIndex + 1 < e.Args.Length ? e.Args[projectIndex + 1] : null;
            if (File.Exists(projectFolderPath))
            {
                // The offline viewer is started with the project's launch file; the project is its folder.
                projectFolderPath = Path.GetDirectoryName(projectFolderPath);
            }

            MainWindow = new MainWindow(startOfflineViewer, isLaunchedByUIAutomation, projectFolderPath);
            MainWindow.Show();
        }
    }
}
