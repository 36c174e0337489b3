using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels.JobControlViewModels
{
    /// <summary>
    /// Watches the job queue and publishes the single most important error or warning among
    /// scheduled, unfinished jobs.
    /// </summary>
    public class JobControlStatusViewModel : ViewModelBase
    {
        private readonly IJobDirector jobDirector;
        private readonly IList<IJob> currentQueuedJobs;

        public JobStatusMessage MostImportantStatus
        {
            get { return Get<JobStatusMessage>(); }
            set { Set(value); }
        }

        public JobQueueBusySpinnerViewModel ProcessingBusySpinnerViewModel
        {
            get; private set;
        }

        // To ensure we don't receive a cuncurrency exception, update the lists in a thread-safe way.
        private readonly object updateLocker = new object();

        public JobControlStatusViewModel(IJobDirector jobDirector,
                                         IProcessingJobDirector processingJobDirector)
        {
            currentQueuedJobs = new List<IJob>();

            this.jobDirector = jobDirector;

            // The list is filled before subscribing, and the status is computed once here so the
            // view has a value before the first queue change.
            UpdateQueuedJobs();

            jobDirector.QueuedJobsChanged += JobDirector_QueuedJobsChanged;

            ProcessingBusySpinnerViewModel = new JobQueueBusySpinnerViewModel(processingJobDirector);
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                jobDirector.QueuedJobsChanged -= JobDirector_QueuedJobsChanged;

                for (int i = 0; i < currentQueuedJobs.Count; i++)
                {
                    currentQueuedJobs[i].PropertyChanged -= Job_PropertyChanged;
                }
            }

            base.OnDispose(disposing);
        }

        private void JobDirector_QueuedJobsChanged(object sender, EventArgs e)
        {
            UpdateQueuedJobs();
        }

        /// <summary>
        /// Only the properties that can change the chosen message trigger a re-evaluation; other
        /// job changes are ignored.
        /// </summary>
        private void Job_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ErrorMessage" || e.PropertyName == "WarningMessage" || e.PropertyName == "IsScheduled")
            {
                IJob job = sender as IJob;
                if (job != null)
                {
                    lock (updateLocker)
                    {
                        // Moving the job to the end of the list makes it the last match in the
                        // LastOrDefault searches, so the newest change wins among equal
                        // candidates.
                        IJob oldJob = currentQueuedJobs.SingleOrDefault(t => job.Equals(t));
                        if (oldJob != null)
                        {
                            currentQueuedJobs.Remove(oldJob);
                            currentQueuedJobs.Add(job);
                        }
                        // Searched inside the lock, so the list is not changed by another thread
                        // mid-search.
                        UpdateMostImportantStatusMesssage(job);
                    }
                }
            }
        }

        /// <summary>
        /// Syncs the list with the director's queue: drops jobs that left, unsubscribing them so
        /// they are not kept alive, then subscribes to new ones. A null queue leaves the list and
        /// status unchanged.
        /// </summary>
        private void UpdateQueuedJobs()
        {
            var jobs = jobDirector.QueuedJobs;
            if (jobs != null)
            {
                lock (updateLocker)
                {
                    var jobList = jobs.ToList();

                    //Check whether a job is no longer in the queue and remove it from our current list if so
                    for (int i = currentQueuedJobs.Count - 1; i >= 0; i--)
                    {
                        if (!jobList.Contains(currentQueuedJobs[i]))
                        {
                            currentQueuedJobs[i].PropertyChanged -= Job_PropertyChanged;
                            currentQueuedJobs.RemoveAt(i);
                        }
                    }

                    //Check whether a job is new and add it to our current list if so
                    foreach (var job in jobList)
                    {
                        // Equality is used rather than reference identity, so a job equal to one
                        // already held is neither added nor subscribed twice.
                        if (!currentQueuedJobs.Any(j => job.Equals(j)))
                        {
                            job.PropertyChanged += Job_PropertyChanged;
                            currentQueuedJobs.Add(job);
                        }
                    }

                    UpdateMostImportantStatusMesssage();
                }
            }
        }

        /// <summary>
        /// Errors always outrank warnings. Within a level, the job that just changed is preferred,
        /// otherwise the last matching job in the list. With no match, a message with null text and
        /// level is still published, which clears the display.
        /// </summary>
        private void UpdateMostImportantStatusMesssage(IJob lastUpdatedJob = null)
        {
            IJob mostImportantJob = null;
            if (lastUpdatedJob != null)
            {
                //Check whether the last updated job has an error
                mostImportantJob = currentQueuedJobs.LastOrDefault(j => j.IsScheduled && j.JobState != JobState.Completed && lastUpdatedJob.Equals(j) && j.ErrorMessage != null);
            }
            if (mostImportantJob == null)
            {
                //Go through our list of jobs in order of the queue and check whether a job in the queue has an error
                mostImportantJob = currentQueuedJobs.LastOrDefault(j => j.IsScheduled && j.JobState != JobState.Completed && j.ErrorMessage != null);
            }

            string message = null;
            JobStatusLevel? level = null;
            if (mostImportantJob != null)
            {
                message = mostImportantJob.ErrorMessage;
                level = JobStatusLevel.Error;
            }
            else
            {
                if (lastUpdatedJob != null)
                {
                    //Check whether the last updated job has a warning
                    mostImportantJob = currentQueuedJobs.LastOrDefault(j => j.IsScheduled && j.JobState != JobState.Completed && lastUpdatedJob.Equals(j) && j.WarningMessage != null);
                }
                if (mostImportantJob == null)
                {
                    //Go through our list of jobs in order of the queue and check whether a job in the queue has a warning
                    mostImportantJob = currentQueuedJobs.LastOrDefault(j => j.IsScheduled && j.JobState != JobState.Completed && j.WarningMessage != null);
                }

                if (mostImportantJob != null)
                {
                    message = mostImportantJob.WarningMessage;
                    level = JobStatusLevel.Warning;
                }
            }

            MostImportantStatus = new JobStatusMessage
                {
                    Job = mostImportantJob,
                    Message = message,
                    Level = level
                };
        }
    }
}
