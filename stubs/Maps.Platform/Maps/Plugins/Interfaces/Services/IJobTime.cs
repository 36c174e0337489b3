// Stand-in for the plug-in framework's time estimate of a queued job.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IJobTime
    {
        TimeSpan? DisplayTime { get; }

        bool CanBeRunNext { get; set; }

        event EventHandler TimeChanged;
    }
}
