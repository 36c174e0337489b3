using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Maps.UI.ViewModels
{
    public class SplashScreenViewModel : ViewModelBase
    {
        #region Members

        private Uri backgroundImageSource;

        public string WindowTitle { get; private set; }

        public string ProductVersion { get; private set; }

        public Uri BackgroundImageSource
        {
            get { return this.backgroundImageSource; }
            set
            {
                this.backgroundImageSource = value;
                this.OnPropertyChanged("BackgroundImageSource");
            }
        }

        public string CopyrightMessage
        {
            // Computed on every read; the value cannot change at run time, so no notification is
            // raised for it.
            get { return GetCopyrightMessage(); }
        }

        #endregion

        #region Constructors

        public SplashScreenViewModel(bool startAsOfflineViewer)
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            this.ProductVersion = String.Format("Version {0}.{1}", versionInfo.FileMajorPart, versionInfo.FileMinorPart);
            this.WindowTitle = ConfigurationManager.AppSettings["Title"];

            //check whether it should start as an offline viewer
            string licenseOfflineViewer = ConfigurationManager.AppSettings["Licensing.OfflineViewer"];
            // Either source selects the offline image. A missing or empty setting defers to the
            // argument. A value other than true or false makes bool.Parse throw a FormatException,
            // which escapes the constructor.
            if ((!string.IsNullOrEmpty(licenseOfflineViewer) && bool.Parse(licenseOfflineViewer)) || startAsOfflineViewer)
            {
                this.BackgroundImageSource = new Uri("pack://application:,,,/Maps.UI;component/Views/Images/Maps_Offline_Viewer-Splashscreen.png");
            }
            else
            {
                this.BackgroundImageSource = new Uri("pack://application:,,,/Maps.UI;component/Views/Images/Maps-Splashscreen.png");
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns the first AssemblyCopyrightAttribute's text when the assembly carries one,
        /// otherwise a fixed string; the attribute lookup runs twice.
        /// </summary>
        private string GetCopyrightMessage()
        {
            if ((Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute)).FirstOrDefault() as AssemblyCopyrightAttribute) == null)
                return "Copyright © 2013 - 2018 Example Imaging Company";

            return ((AssemblyCopyrightAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute)).First()).Copyright;
        }
        #endregion
    }
}
