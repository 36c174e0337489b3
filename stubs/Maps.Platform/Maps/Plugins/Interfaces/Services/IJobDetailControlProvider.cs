// Stand-in for the plug-in framework's provider of the detail control that a job queue entry shows.
using Maps.Common.PerseusBase;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IJobDetailControlProvider
    {
        bool CanServe(IJob job);

        object GetJobDetailControl(IJob job);

        void SetIsScheduledForChildren(IJob job, bool isScheduled);
    }
}
