// Stand-in for the plug-in framework's intensity histogram of an image or channel.
namespace Maps.Plugins.Interfaces
{
    public interface IHistogram
    {
        long NumValues { get; }

        int NumBins { get; }

        long[] Bins { get; }

        double MinPixelIntensity { get; }

        double MaxPixelIntensity { get; }

        /// <summary>Intensity below which the given percentage of the pixels lie.</summary>
        double GetPixelMin(double blackTailPercent);

        /// <summary>Intensity above which the given percentage of the pixels lie.</summary>
        double GetPixelMax(double whiteTailPercent, double blackTailPercent);
    }
}
