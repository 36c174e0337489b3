// Stand-in for the plug-in framework's stitching service: checks tile sets, queues stitch jobs, and asks the
// program to stitch a tile set by hand.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IStitchingService
    {
        event EventHandler<InitiateStitchingEventArgs> InitiateManualStitchingRequest;

        bool IsReadyForStitching(ITileLayer tileLayer);

        bool IsReadyForStitching(ITileLayer tileLayer, out string reason);

        void QueueStitchJob(ITileLayer tileLayer);

        void InitiateManualStitching(ITileLayer tileLayer);
    }
}
