// Stand-in for the application core's stored histogram settings, with its defaults.
namespace Maps.Common.PerseusBase.Settings
{
    public class HistogramSettings : IHistogramSettings
    {
        public float BlackTailPercent { get; set; } = 0.1f;

        public float WhiteTailPercent { get; set; } = 0.1f;
    }
}
