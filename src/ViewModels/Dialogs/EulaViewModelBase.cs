/*
 * Shared logic for EULA dialogs. It reads the EULA text, lets the user accept it, stores the
 * usage-tracking choice and writes the accepted text to a timestamped file under local application
 * data. The existence of such a file for the current Major.Minor.Build is what the static query
 * methods treat as confirmation. On acceptance, the subclass logs its message, the file is written
 * and only then does the dialog close.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using WpfTranslationLibrary;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels.Dialogs
{
    public abstract class EulaViewModelBase : DialogViewModel
    {
        /// <summary>
        /// The doubled braces survive the first Format as a literal "{0}". The template ends up as
        /// "...\EULAs\EULA_3.14.2_{0}.txt", and later calls fill that slot with a timestamp or with
        /// "*".
        /// </summary>
        private static readonly string appConfigFilename = String.Format(@"{0}\Thermo Scientific Maps\EULAs\EULA_{1}_{{0}}.txt",
                                                             Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                             AppShortVersion());

        private readonly IConfigurationService configService;
        /// <summary>
        /// Starts from the stored setting and holds the checkbox value; it is written back to
        /// configuration only when Accept runs.
        /// </summary>
        private bool trackUsage;

        protected EulaViewModelBase()
        {
            this.AcceptCommand = new MapsCommand(_ => Accept());
            LoggingText = TranslationViewModel.Translate("EulaDialog.Logging_Notification_Text").ToString();
            LoggingHeader = TranslationViewModel.Translate("EulaDialog.Logging_Notification_Header").ToString();

            this.configService = MapsServices.GetService<IConfigurationService>();
            this.trackUsage = this.configService.GetSettings<IUsageSettings>().TrackUsage;
        }

        public ICommand AcceptCommand { get; private set; }

        /// <summary>
        /// The order matters. The result and the usage setting are saved, the subclass logs, then
        /// the text file is written. If writing the file throws, Close is not reached and no
        /// confirmation file exists.
        /// </summary>
        private void Accept()
        {
            this.Result = Result.Yes;
            this.configService.GetSettings<IUsageSettings>().TrackUsage = this.TrackUsage;
            LogAcceptance();
            LogEulaText();
            this.Close();
        }

        protected abstract void LogAcceptance();

        public string EulaText { get; protected set; }
        public string LoggingText { get; protected set; }
        public string LoggingHeader { get; protected set; }
        public bool TrackUsage
        {
            get { return this.trackUsage;}
            set
            {
                this.trackUsage = value;
                this.OnPropertyChanged("TrackUsage");
            }
        }

        protected string GetResourceText(string resourceName)
        {
            // The resource is looked up in the assembly that contains AboutViewModel. An unknown
            // name gives a null stream, and constructing the StreamReader then throws.
            using (Stream stream = Assembly.GetAssembly(typeof(AboutViewModel)).GetManifestResourceStream(resourceName))
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        protected void LogEulaText()
        {
            // Each acceptance creates a new file named with a yyyyMMdd-HHmmss local timestamp. Two
            // acceptances in the same second overwrite one another.
            var filename = String.Format(appConfigFilename, CurrentDateTimeString());
            // Creates the EULAs folder on first use; it does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            File.WriteAllText(filename, this.EulaText);
        }

        /// <summary>
        /// Determines whether the EULA for this version has been confirmed.
        /// </summary>
        public static bool IsCurrentVersionEulaConfirmed()
        {
            // True when at least one accepted-EULA file exists for this Major.Minor.Build. Files
            // for other versions do not count.
            return !String.IsNullOrEmpty(GetConfirmedCurrentVersionEulaFilename());
        }

        /// <summary>
        /// Gets the confirmed EULA text for this version.
        /// </summary>
        public static string GetConfirmedCurrentVersionEulaText()
        {
            var filename = GetConfirmedCurrentVersionEulaFilename();
            if (String.IsNullOrEmpty(filename))
            {
                // Callers should check IsCurrentVersionEulaConfirmed first, or handle this
                // exception.
                throw new FileNotFoundException("EULA file not found.");
            }
            else
            {
                return File.ReadAllText(filename);
            }
        }

        /// <summary>
        /// Gets the confirmed EULA filename for this version.
        /// </summary>
        public static string GetConfirmedCurrentVersionEulaFilename()
        {
            string confirmedEula = null;
            // Filling the timestamp slot with "*" gives the pattern "EULA_<version>_*.txt", which
            // matches every acceptance of this version.
            var eulaFilePattern = String.Format(appConfigFilename, "*");
            var directory = Path.GetDirectoryName(eulaFilePattern);
            if (Directory.Exists(directory))
            {
                var filename = Path.GetFileName(eulaFilePattern);
                var eulaFiles = Directory.GetFiles(directory, filename);
                if (eulaFiles.Length > 0)
                {
                    // With several matches, the first entry GetFiles returns is used. The result
                    // is null when the folder or any match is missing.
                    confirmedEula = eulaFiles[0];
                }
            }
            return confirmedEula;
        }

        private static string AppShortVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return String.Format(@"{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }

        private string CurrentDateTimeString()
        {
            return DateTime.Now.ToString(@"yyyyMMdd-HHmmss");
        }
    }
}
