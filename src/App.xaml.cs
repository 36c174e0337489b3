using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Maps.Common.Services;
using Maps.Licensing;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.Dialogs;
using Maps.UI.Views;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.UI
{
    /// <summary>
    /// The start: reads the command line, shows the splash screen and the EULA until it is accepted, then the main
    /// window; restarts the program when asked.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // No main window until the EULA is accepted: closing the splash screen or the EULA must not end the program.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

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

            if (e.Args.Contains("-waitforotherprocess", StringComparer.OrdinalIgnoreCase))
            {
                // Restarted: the program that restarted this one (the same executable) ends first.
                Process current = Process.GetCurrentProcess();
                foreach (Process other in Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != current.Id))
                {
                    other.WaitForExit();
                }
            }

            ViewModelBase.SplashScreen = new SplashScreenViewModel(startOfflineViewer);
            var splashScreen = new Views.SplashScreen { DataContext = ViewModelBase.SplashScreen };
            splashScreen.Show();

            if (!EulaViewModelBase.IsCurrentVersionEulaConfirmed())
            {
                // The EULA keeps the usage choice in the user settings, which the core reads again when it starts.
                MapsServices.Current.RegisterService<IConfigurationService>(new ConfigurationService(
                    Path.Combine(PerseusApplication.DataFolder, "Settings.xml"), Assembly.GetExecutingAssembly().GetName().Version));
                EulaViewModelBase eula = PrereleaseTrial.IsPrereleaseVersion ? (EulaViewModelBase)new EulaPrereleaseDialogViewModel() : new EulaReleaseDialogViewModel();
                var eulaView = new EulaView { DataContext = eula };
                eula.Closed += (s, a) => eulaView.Close();
                eulaView.ShowDialog();
                if (eula.Result != Result.Yes)
                {
                    Shutdown();
                    return;
                }
            }

            ViewModelBase.RequestRestart += ViewModelBase_RequestRestart;

            MainWindow = new MainWindow(startOfflineViewer, isLaunchedByUIAutomation, projectFolderPath);
            MainWindow.Show();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            splashScreen.Close();
        }

        private void ViewModelBase_RequestRestart(object sender, RestartEventArgs e)
        {
            Process.Start(Assembly.GetExecutingAssembly().Location, string.Join(" ", e.CommandLineArgs.Select(a => "\"" + a + "\"")));
            Shutdown();
        }
    }
}
