// Stand-in for the plug-in framework's histograms of channels, one per channel Guid.
using System;
using Maps.Plugins.Interfaces;

namespace Maps.Common.Services
{
    public interface IHistogramService
    {
        IHistogram GetOrCreateHistogram(Guid channelGuid);

        void UnregisterHistogram(Guid channelGuid);
    }
}
