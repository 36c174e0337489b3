// Stand-in for the application core's viewer settings: the plain values live in the application settings, the
// cursor colour is stored there as #AARRGGBB text; changes are told through PropertyChanged.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ViewerSettings : IViewerSettings
    {
        private readonly ApplicationSettings settings;

        public ViewerSettings(ApplicationSettings settings)
        {
            this.settings = settings;
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { settings.PropertyChanged += value; }
            remove { settings.PropertyChanged -= value; }
        }

        public Color CursorColor
        {
            get
            {
                uint argb = uint.Parse(settings.GetText(Colors.Red.ToString(CultureInfo.InvariantCulture)).TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
            set { settings.SetText(value.ToString(CultureInfo.InvariantCulture)); }
        }

        public int InputsProfile
        {
            get { return settings.InputsProfile; }
            set { settings.InputsProfile = value; }
        }

        public Dictionary<string, string> InputProfiles => settings.InputProfiles;

        public bool Use360ScanRotationFormat
        {
            get { return settings.Use360ScanRotationFormat; }
            set { settings.Use360ScanRotationFormat = value; }
        }

        public double HolderAreasOpacity
        {
            get { return settings.HolderAreasOpacity; }
            set { settings.HolderAreasOpacity = value; }
        }
    }
}
