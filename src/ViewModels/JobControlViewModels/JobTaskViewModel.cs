/*
 * Mirrors one IJobTask into bindable properties for the job list. Any of five task events triggers
 * a full copy of the task's state through Asynchronize. The setters raise PropertyChanged only for
 * values that actually changed. Disposing removes the same five handlers so the task no longer
 * references this view model.
 */
using System;
using Maps.Common.PerseusBase;
using Maps.Common.Types;
using Maps.Plugins.Services;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Project;

namespace Maps.UI.ViewModels.JobControlViewModels
{
	public class JobTaskViewModel : ViewModelBase
	{

		private string displayName;
		private double? progress;
		private JobState jobState;
		private bool completed;
		private string currentActivity;
		private TimeSpan? timeRemaining;

		public IJobTask JobTask { get; set; }

		public JobTaskViewModel(IJobTask task) 
		{
		    JobTask = task;

			// Copies the current state before subscribing, so the view model is filled even if the
			// task never raises another event.
			this.Update();

			this.JobTask.ProgressChanged += this.JobTaskChanged;
			this.JobTask.DisplayNameChanged += this.JobTaskChanged;
			this.JobTask.StateChanged += this.JobTaskChanged;
			this.JobTask.CurrentActivityDescriptionChanged += this.JobTaskChanged;
			this.JobTask.TimeRemainingChanged += this.JobTaskChanged;
		}

		/// <summary>
		/// Detaches exactly the handlers added in the constructor. JobTask must still be the same
		/// instance it was then.
		/// </summary>
		protected override void OnDispose(bool disposing)
		{
			if (disposing)
			{
				this.JobTask.ProgressChanged -= this.JobTaskChanged;
				this.JobTask.DisplayNameChanged -= this.JobTaskChanged;
				this.JobTask.StateChanged -= this.JobTaskChanged;
				this.JobTask.CurrentActivityDescriptionChanged -= this.JobTaskChanged;
				this.JobTask.TimeRemainingChanged -= this.JobTaskChanged;
			}
			base.OnDispose(disposing);
		}

		private void JobTaskChanged(object sender, EventArgs e)
		{
			// Every watched event leads to the same full refresh. Which event fired is irrelevant,
			// because the setters suppress notifications for unchanged values.
			Asynchronize(this.Update);
		}

		private void Update()
		{
			this.DisplayName = this.JobTask.DisplayName;
			this.Progress = this.JobTask.Progress;
			this.JobState = this.JobTask.State;
			// Completed has no event of its own; it is recomputed from State on every refresh.
			this.Completed = this.JobState == JobState.Completed;
			this.CurrentActivity = this.JobTask.CurrentActivityDescription;
			this.TimeRemaining = this.JobTask.TimeRemaining;
		}

		public string DisplayName
		{
			get
			{
				return this.displayName;
			}
			set
			{
				if(this.displayName != value)
				{
					this.displayName = value;
					OnPropertyChanged("DisplayName");
				}
			}
		}
		public double? Progress
		{
			get
			{
				return this.progress;
			}
			set
			{
				// When both values are non-null, the update is stored and announced only if
				// DoubleEqualsWithDelta with 0.0001 reports them unequal. A null on either side
				// always updates and notifies, including null to null.
				if (progress == null || value == null || !Maps.Common.Types.Decimal.DoubleEqualsWithDelta((double)value, (double)progress, 0.0001))
				{
					progress = value;
					OnPropertyChanged("Progress");
				}
			}
		}
		public JobState JobState
		{
			get
			{
				return this.jobState;
			}
			set
			{
				if(this.jobState != value)
				{
					this.jobState = value;
					OnPropertyChanged("JobState");
				}
			}
		}
		public bool Completed
		{
			get
			{
				return this.completed;
			}
			set
			{
				if (this.completed != value)
				{
					this.completed = value;
					this.OnPropertyChanged("Completed");
				}
			}
		}
		public string CurrentActivity
		{
			get
			{
				return this.currentActivity;
			}
			set
			{
				if(this.currentActivity != value)
				{
					this.currentActivity = value;
					OnPropertyChanged("CurrentActivity");
				}
			}
		}
		public TimeSpan? TimeRemaining
		{
			get
			{
				return this.timeRemaining;
			}
			set
			{
				if(this.timeRemaining != value)
				{
					this.timeRemaining = value;
					OnPropertyChanged("TimeRemaining");
				}
			}
		}
	}
}
