// Stand-in for the application core's image analysis manager: heavy image analysis is the core's work, which the
// stand-in does not do; it keeps one analyser a channel of the open project, the histogram calculator of its pixels,
// and tells when a channel's analyser is made anew.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.ImageAnalysis;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public class ImageAnalysisManager : IImageAnalysisManager
    {
        private readonly Func<Guid, Histogram> channelHistogram;

        /// <param name="channelHistogram">The histogram of a channel of the open project, null for another Guid.</param>
        public ImageAnalysisManager(Func<Guid, Histogram> channelHistogram)
        {
            this.channelHistogram = channelHistogram;
        }

        public event EventHandler<AnalyzersChangedEventArgs> AnalyzersChanged;

        /// <summary>Tells that the channel's analysers are made anew (its histogram was dropped to be counted again).</summary>
        internal void OnAnalyzersChanged(Guid guid)
        {
            AnalyzersChanged?.Invoke(this, new AnalyzersChangedEventArgs(guid));
        }

        public IEnumerable<object> GetAnalyzers(Guid guid, Type analyzerType)
        {
            Histogram histogram = analyzerType == typeof(TileSetHistogramCalculator) ? channelHistogram(guid) : null;
            return histogram == null ? Enumerable.Empty<object>() : new object[] { new TileSetHistogramCalculator(histogram) };
        }
    }
}
