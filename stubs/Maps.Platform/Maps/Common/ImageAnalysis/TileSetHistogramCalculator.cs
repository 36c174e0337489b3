// Stand-in for the plug-in framework's histogram of one channel of a tile set, kept up to date as tiles arrive (an analyser of the image analysis manager).
using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.ImageAnalysis
{
    public class TileSetHistogramCalculator
    {
        public TileSetHistogramCalculator(Histogram histogram)
        {
            Histogram = histogram;
        }

        /// <summary>Raised by no stand-in analyser: the stand-in core adds no tile images to a histogram.</summary>
        public event EventHandler<HistogramChangeEventArgs> HistogramChanged
        {
            add { }
            remove { }
        }

        public Histogram Histogram { get; }
    }
}
