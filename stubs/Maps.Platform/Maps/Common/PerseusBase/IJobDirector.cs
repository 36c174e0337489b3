// Stand-in for the application core's job director: a queue of jobs that it runs one by one on a background thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Common.PerseusBase
{
    public interface IJobDirector
    {
        event EventHandler StateChanged;

        event EventHandler QueuedJobsChanged;

        event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;

        event EventHandler ProgressChanged;

        event EventHandler CurrentActivityDescriptionChanged;

        event EventHandler DataSpaceNeededChanged;

        event EventHandler CanStartChanged;

        event EventHandler<JobEventArgs> JobScheduled;

        event EventHandler<JobEventArgs> JobStarted;

        event EventHandler<JobEventArgs> JobCompleted;

        event EventHandler<ErrorEventArgs> Error;

        event EventHandler<WarningEventArgs> Warning;

        JobState State { get; }

        IJob CurrentJob { get; }

        /// <summary>A copy of the queue in running order, completed and failed jobs included.</summary>
        IList<IJob> QueuedJobs { get; }

        /// <summary>The current job's progress, from 0 to 1.</summary>
        double Progress { get; }

        string CurrentActivityDescription { get; }

        TimeSpan? TimeElapsed { get; }

        TimeSpan? TimeRemaining { get; }

        bool CanStart { get; }

        bool CanStop { get; }

        bool IsPreempting { get; }

        bool CurrentJobSupportsStop { get; }

        bool IdleWithNoJobs { get; }

        JobTimeManager TimeManager { get; }

        void QueueJob(IJob job);

        void DequeueJob(IJob job);

        void BringJobToFront(IJob job);

        void BringJobForward(IJob job);

        void SendJobBack(IJob job);

        void SendJobToBack(IJob job);

        void SendJobToPosition(IJob job, int position);

        void Start();

        void Stop();

        Task CalculateTimeNeededForJobsAsync();

        Task<long> CalculateRequiredSpaceForJobsAsync(CancellationToken cancellationToken);
    }
}
