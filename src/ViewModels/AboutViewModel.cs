using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Configuration;

namespace Maps.UI.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        IMicroscopeManager microscopeManager;
        ILicenseService licenseService;

        public AboutViewModel(IPerseusApplication application)
        {
            licenseService = ((IServiceLocator)application.ServiceContainer).GetService<ILicenseService>();

            microscopeManager = application.ActiveMicroscopeManager;

            var version = application.PerseusApplicationInfo.Version;
            ProductTitle = string.Format("{0} {1}.{2}", ConfigurationManager.AppSettings["Title"], version.Major, version.Minor); // only Major and Minor to deliberately ignore build and revision
            SubProducts = new ObservableCollection<string>();

            // Get the Windows version and add it to the empty collection
            if (application.PerseusApplicationInfo.IsOfflineViewer)
                SubProducts.Add(application.PerseusApplicationInfo.CurrentPlatform);

            Versions = new List<Tuple<string, string>>();
                        
            string serverDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            ApplicationVersion = GetVersion(Assembly.GetExecutingAssembly().Location);

            Versions.Add(new Tuple<string, string>("Application", ApplicationVersion));
            // The imaging library is looked up in the same folder as the executing assembly.
            Versions.Add(new Tuple<string, string>("Imaging", GetVersion(Path.Combine(serverDirectory, "Rendario.Imaging.RIPL.dll"))));
            foreach (var plugin in application.PluginContainer.Plugins.Values)
                Versions.Add(new Tuple<string, string>(plugin.DisplayName + " Plugin", plugin.Version.ToString()));

            // if microscope manager exists then it is an online version and the microscope versions should be added, else not
            if (microscopeManager != null)
            {
                // check for online status, because if the plugins have loaded before the websocket has made its connection, the version and model
                // number won't be set later just because we are already online
                if (!microscopeManager.IsConnected)
                    //                            we are waiting on a trigger to tell about what's in here
                    microscopeManager.IsConnectedChanged += microscopeManager_IsConnectedChanged;
                else
                    GetMicroscopeInfo(microscopeManager);
            }
                        
            //extract from the license if the options were enabled
            EnabledOptions = licenseService.GetLicenseOptions();

        }

        protected override void OnDispose(bool disposing)
        {
            // Detaching here covers the case where the view model is disposed before any
            // connection came in.
            if (disposing && microscopeManager != null)
                microscopeManager.IsConnectedChanged -= microscopeManager_IsConnectedChanged;

            base.OnDispose(disposing);
        }

        

        /// <summary>
        /// Extracts the microscope model number and version
        /// </summary>
        /// <param name="microscopeManager"></param>
        private void GetMicroscopeInfo(IMicroscopeManager microscopeManager)
        {
            // Versions is a plain List, so rows added after the view has bound to it raise no
            // change notice.
            Versions.Add(new Tuple<string, string>("Microscope Model", microscopeManager.MicroscopeModel));
            Versions.Add(new Tuple<string, string>("Microscope Version", microscopeManager.MicroscopeVersion.ToString()));
        }

        private void microscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            if (microscopeManager.IsConnected)
            {
                // The handler detaches itself after the first connected event, so the microscope
                // rows are added only once.
                microscopeManager.IsConnectedChanged -= microscopeManager_IsConnectedChanged;
                GetMicroscopeInfo(microscopeManager);
            }
        }

        /// <summary>
        /// Helper version to pull version out of file info in windows
        /// <param name="filename">File Conains the VersionInfo</param>
        /// </summary>
        public static string GetVersion(string filename)
        {
            // FileVersion comes from the file's version resource and may be null if the file has
            // none; a missing file makes GetVersionInfo throw.
            return FileVersionInfo.GetVersionInfo(filename).FileVersion;
        }

        // Properties
        public string ProductTitle { get; private set; }
        public ObservableCollection<string> SubProducts { get; private set; }
        public string MicroscopeVersion { get; private set; }
        public string MicroscopeModel { get; private set; }
        public string ApplicationVersion { get; private set; }
        public List<Tuple<string, string>> Versions { get; private set; }
        public IReadOnlyList<ILicenseOption> EnabledOptions { get; private set; }



        // Pass values from the LicenseService to be bound to the controle for 12.2 decided nay on adding the controles to the view

        public bool IsTrialLicense => licenseService.IsTrialLicense; // return if the application is using trial permission
        public bool IsExpired => licenseService.IsExpired; // mark if the trial license Expires
        public DateTime ExpiryDate => licenseService.ExpiryDate; // if expired to the bind control


    }
}
