using Maps.Common.PerseusBase;

namespace Maps.UI.ViewModels.JobControlViewModels
{
	public partial class JobQueuedViewModel
	{
		/// <summary>
		/// Reads the job's name, messages and state again and works out what the user may do with
		/// the entry: a completed job can't be scheduled or started again, the running job can't be
		/// dequeued.
		/// </summary>
		private void UpdateState()
		{
			bool isCurrentJob = jobDirector.CurrentJob == QueuedJob;
			DisplayName = QueuedJob.DisplayName;
			WarningMessage = QueuedJob.WarningMessage;
			ErrorMessage = QueuedJob.ErrorMessage;
			IsCompleted = QueuedJob.JobState == JobState.Completed;
			Progress = IsCompleted ? 1.0 : isCurrentJob ? jobDirector.Progress : 0.0;
			bool isRunning = QueuedJob.JobState == JobState.Running || QueuedJob.JobState == JobState.Stopping;
			IsSchedulable = !IsCompleted && !isRunning;
			CanSchedule = IsSchedulable;
			CanBeStarted = IsSchedulable && QueuedJob.JobState != JobState.Failed;
			CanDequeue = !isRunning;
		}
	}
}
