// Stand-in for the application core's job: a unit of work that a job director queues and runs.
using System;
using System.ComponentModel;

namespace Maps.Common.PerseusBase
{
    public interface IJob : INotifyPropertyChanged
    {
        Guid Guid { get; }

        string DisplayName { get; }

        /// <summary>Set by the director as it runs the job.</summary>
        JobState JobState { get; set; }

        /// <summary>Only scheduled jobs run when the director starts.</summary>
        bool IsScheduled { get; set; }

        string ErrorMessage { get; set; }

        string WarningMessage { get; }

        bool UsesLayer(Guid layerGuid);

        /// <summary>Does the job's work on the director's thread.</summary>
        void Run(JobContext context);
    }
}
