/*
 * Exposes a job director's activity as two bindable properties. IsVisible is true while the
 * director is in any state except Stopped, and ToolTipText shows the current job and what it is
 * doing. Both are set only from the director's events, which are subscribed in the constructor and
 * released on dispose.
 */
using System;

using Maps.Common.PerseusBase;

namespace Maps.UI.ViewModels.JobControlViewModels
{
    public class JobQueueBusySpinnerViewModel : ViewModelBase
    {
        private readonly IJobDirector jobDirector;

        public JobQueueBusySpinnerViewModel(IJobDirector jobDirector)
        {
            this.jobDirector = jobDirector;

            jobDirector.StateChanged += JobDirector_StateChanged;
            jobDirector.CurrentActivityDescriptionChanged += JobDirector_CurrentActivityDescriptionChanged;
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                jobDirector.StateChanged -= JobDirector_StateChanged;
                jobDirector.CurrentActivityDescriptionChanged -= JobDirector_CurrentActivityDescriptionChanged;
            }

            base.OnDispose(disposing);
        }

        private void JobDirector_CurrentActivityDescriptionChanged(object sender, EventArgs e)
        {
            var jobdirector = sender as IJobDirector;
            if (jobdirector != null)
            {
                var job = jobdirector.CurrentJob;
                var description = jobdirector.CurrentActivityDescription;
                // Example: a job named "Import" with description "Reading tiles" gives "Import", a
                // newline, then "Reading tiles". A missing job or an empty description clears the
                // tooltip.
                if (job != null && !string.IsNullOrEmpty(description))
                {
                    ToolTipText = string.Format("{0}\n{1}", job.DisplayName, jobdirector.CurrentActivityDescription);
                }
                else
                {
                    ToolTipText = null;
                }
            }
        }

        private void JobDirector_StateChanged(object sender, EventArgs e)
        {
            IsVisible = ((IJobDirector)sender).State != JobDirectorState.Stopped;
        }

        public bool IsVisible
        {
            get { return Get<bool>(); }
            set { Set(value); }
        }

        public string ToolTipText
        {
            get { return Get<string>(); }
            set { Set(value); }
        }
    }
}
