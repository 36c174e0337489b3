// Stand-in for the application core's director of processing jobs (stitching, projections, detection).
using System;

namespace Maps.Common.PerseusBase
{
    public interface IProcessingJobDirector : IJobDirector
    {
        /// <summary>
        /// True when a queued job of type T works on the layer; runningOnly and scheduledOnly narrow
        /// it to the running or scheduled jobs, filter (when given) to the jobs it accepts.
        /// </summary>
        bool IsLayerInJob<T>(Guid layerGuid, bool runningOnly, bool scheduledOnly, Func<T, bool> filter) where T : class, IJob;
    }
}
