// Stand-in for the application core's intensity histogram: counts per bin over an intensity range, with the tails cut off.
using System;
using System.Linq;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public class Histogram : IHistogram
    {
        public Histogram(long[] bins, double minPixelIntensity, double maxPixelIntensity, ushort pixelMin, ushort pixelMax)
        {
            Bins = bins;
            MinPixelIntensity = minPixelIntensity;
            MaxPixelIntensity = maxPixelIntensity;
            PixelMin = pixelMin;
            PixelMax = pixelMax;
        }

        /// <summary>The count of pixels per bin; the bins split the intensity range evenly.</summary>
        public long[] Bins { get; }

        public int NumBins => Bins.Length;

        public long NumValues => Bins.Sum();

        /// <summary>The intensity of the first bin.</summary>
        public double MinPixelIntensity { get; }

        /// <summary>The intensity of the last bin.</summary>
        public double MaxPixelIntensity { get; }

        /// <summary>The darkest pixel counted.</summary>
        public ushort PixelMin { get; }

        /// <summary>The brightest pixel counted.</summary>
        public ushort PixelMax { get; }

        public static Histogram CreateCustomHistogram(long[] bins, double minPixelIntensity, double maxPixelIntensity, ushort pixelMin, ushort pixelMax)
        {
            return new Histogram(bins, minPixelIntensity, maxPixelIntensity, pixelMin, pixelMax);
        }

        public Histogram Clone()
        {
            return new Histogram((long[])Bins.Clone(), MinPixelIntensity, MaxPixelIntensity, PixelMin, PixelMax);
        }

        /// <summary>The intensity below which the given percentage of the pixels lies.</summary>
        public double GetPixelMin(double blackTailPercent)
        {
            long limit = (long)(NumValues * blackTailPercent / 100);
            long count = 0;
            for (int bin = 0; bin < NumBins; bin++)
            {
                count += Bins[bin];
                if (count > limit)
                {
                    return BinIntensity(bin);
                }
            }
            return MaxPixelIntensity;
        }

        /// <summary>The intensity above which the given percentage of the pixels lies, never below GetPixelMin.</summary>
        public double GetPixelMax(double whiteTailPercent, double blackTailPercent)
        {
            long limit = (long)(NumValues * whiteTailPercent / 100);
            long count = 0;
            double max = MinPixelIntensity;
            for (int bin = NumBins - 1; bin >= 0; bin--)
            {
                count += Bins[bin];
                if (count > limit)
                {
                    max = BinIntensity(bin);
                    break;
                }
            }
            return Math.Max(max, GetPixelMin(blackTailPercent));
        }

        private double BinIntensity(int bin)
        {
            return NumBins > 1 ? MinPixelIntensity + bin * (MaxPixelIntensity - MinPixelIntensity) / (NumBins - 1) : MinPixelIntensity;
        }
    }
}
