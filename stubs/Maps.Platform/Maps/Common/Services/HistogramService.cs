// Stand-in for the plug-in framework's histograms: one per channel Guid, made on first request by the core's
// factory and kept until unregistered.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;

namespace Maps.Common.Services
{
    public class HistogramService : IHistogramService
    {
        private readonly Func<Guid, IHistogram> create;
        private readonly Dictionary<Guid, IHistogram> histograms = new Dictionary<Guid, IHistogram>();

        /// <param name="create">Makes the histogram of a channel.</param>
        public HistogramService(Func<Guid, IHistogram> create)
        {
            this.create = create;
        }

        public IHistogram GetOrCreateHistogram(Guid channelGuid)
        {
            lock (histograms)
            {
                if (!histograms.TryGetValue(channelGuid, out IHistogram histogram))
                {
                    histograms[channelGuid] = histogram = create(channelGuid);
                }
                return histogram;
            }
        }

        public void UnregisterHistogram(Guid channelGuid)
        {
            lock (histograms)
            {
                histograms.Remove(channelGuid);
            }
        }
    }
}
