// Stand-in for the application core's histogram settings: the share of pixels cut off at the dark and bright ends.
namespace Maps.Common.PerseusBase.Settings
{
    public interface IHistogramSettings
    {
        float BlackTailPercent { get; set; }

        float WhiteTailPercent { get; set; }
    }
}
