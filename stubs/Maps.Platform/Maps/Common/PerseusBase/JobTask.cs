// Stand-in for the application core's background task of a layer: a processing job working on the layer, followed
// through its state and, while it runs, the progress and activity its director reports.
using System;
using System.ComponentModel;

namespace Maps.Common.PerseusBase
{
    public class JobTask : IJobTask
    {
        public JobTask(IJob job)
        {
            Job = job;
            job.PropertyChanged += Job_PropertyChanged;
        }

        public event EventHandler ProgressChanged;

        public event EventHandler DisplayNameChanged
        {
            add { }
            remove { }
        }

        public event EventHandler StateChanged;

        public event EventHandler CurrentActivityDescriptionChanged;

        public event EventHandler TimeRemainingChanged;

        public IJob Job { get; }

        public string DisplayName => Job.DisplayName;

        public double? Progress { get; private set; }

        public JobState State => Job.JobState;

        public string CurrentActivityDescription { get; private set; }

        public TimeSpan? TimeRemaining { get; private set; }

        public void Report(double? progress, string activity, TimeSpan? timeRemaining)
        {
            Progress = progress;
            ProgressChanged?.Invoke(this, EventArgs.Empty);
            CurrentActivityDescription = activity;
            CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
            TimeRemaining = timeRemaining;
            TimeRemainingChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Detach()
        {
            Job.PropertyChanged -= Job_PropertyChanged;
        }

        private void Job_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IJob.JobState))
            {
                if (Job.JobState == JobState.Completed)
                {
                    Report(1, null, null);
                }
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
