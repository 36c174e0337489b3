// Stand-in for the application core's background task of a layer (work the core does on the layer while the user goes on).
using System;

namespace Maps.Common.PerseusBase
{
    public interface IJobTask
    {
        event EventHandler ProgressChanged;

        event EventHandler DisplayNameChanged;

        event EventHandler StateChanged;

        event EventHandler CurrentActivityDescriptionChanged;

        event EventHandler TimeRemainingChanged;

        string DisplayName { get; }

        double? Progress { get; }

        JobState State { get; }

        string CurrentActivityDescription { get; }

        TimeSpan? TimeRemaining { get; }
    }
}
