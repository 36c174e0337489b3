// Stand-in for the application core's stored histogram settings, with its defaults: kept in the settings file.
using System.Globalization;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Common.PerseusBase.Settings
{
    public class HistogramSettings : IHistogramSettings
    {
        private readonly ApplicationSettings settings;

        public HistogramSettings(ApplicationSettings settings)
        {
            this.settings = settings;
        }

        public float BlackTailPercent
        {
            get { return float.Parse(settings.GetText("0.1"), CultureInfo.InvariantCulture); }
            set { settings.SetText(value.ToString("R", CultureInfo.InvariantCulture)); }
        }

        public float WhiteTailPercent
        {
            get { return float.Parse(settings.GetText("0.1"), CultureInfo.InvariantCulture); }
            set { settings.SetText(value.ToString("R", CultureInfo.InvariantCulture)); }
        }
    }
}
