// Stand-in for the application core's project settings: the plain values live in the application settings, the
// default colours are stored there as #AARRGGBB text.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectSettings : IProjectSettings
    {
        private readonly ApplicationSettings settings;

        public ProjectSettings(ApplicationSettings settings)
        {
            this.settings = settings;
        }

        public string ProjectDataFolder
        {
            get { return settings.ProjectDataFolder; }
            set { settings.ProjectDataFolder = value; }
        }

        public string DefaultProjectDataFolder => settings.DefaultProjectDataFolder;

        public string ProjectDataFilename => settings.ProjectDataFilename;

        public string ProjectLaunchFilename => settings.ProjectLaunchFilename;

        public string DefaultImportProjectFolder
        {
            get { return settings.DefaultImportProjectFolder; }
            set { settings.DefaultImportProjectFolder = value; }
        }

        public Guid DefaultHolderTypeGuid
        {
            get { return settings.DefaultHolderTypeGuid; }
            set { settings.DefaultHolderTypeGuid = value; }
        }

        public Color DefaultAnnotationColor
        {
            get { return GetColor(Colors.Yellow); }
            set { SetColor(value); }
        }

        public Color DefaultSiteColor
        {
            get { return GetColor(Colors.LimeGreen); }
            set { SetColor(value); }
        }

        private Color GetColor(Color defaultValue, [CallerMemberName] string name = null)
        {
            uint argb = uint.Parse(settings.GetText(defaultValue.ToString(CultureInfo.InvariantCulture), name).TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        private void SetColor(Color value, [CallerMemberName] string name = null)
        {
            settings.SetText(value.ToString(CultureInfo.InvariantCulture), name);
        }
    }
}
