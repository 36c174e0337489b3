/*
 * Wraps one queued job for the job-queue view, keeping its flags, progress, time and reorder
 * buttons in step with the job, the job director and the job's time entry. The constructor
 * subscribes to the job's property changes, the director's current-job change and the time entry's
 * time change. The job and director handlers post UpdateState to the dispatcher, so those
 * refreshes run later. The owner pushes queue position and director state in through
 * UpdateDirectorState, and each command forwards a reorder or dequeue request to the director.
 * OnDispose removes the three subscriptions.
 */
using System;
using System.Windows;

using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using UnifiedUI.Assets;
using UnifiedUI.Utils.IconControl;

namespace Maps.UI.ViewModels.JobControlViewModels
{
	public partial class JobQueuedViewModel : ViewModelBase
	{
		private readonly IJobDirector jobDirector;
		private readonly IDispatcherService dispatcherService;
		private readonly IJobDetailControlProvider jobDetailControlProvider;
		private readonly IJobTime jobTime;

		/// <summary>
		/// Backing field for JobDetailControl, kept outside Get/Set so the setter can run its own
		/// change check and collapse logic.
		/// </summary>
		private object jobDetailControl;

		public IJob QueuedJob { get; }

		public string DisplayName {
			get => Get<string>();
			private set => Set(value);
		}

		public double Progress {
			get => Get<double>();
			private set => Set(value);
		}

		public bool IsScheduled {
			get => QueuedJob.IsScheduled;
			// Writes straight through to the job, then recomputes the time entry's CanBeRunNext
			// from the new value.
			set {
				QueuedJob.IsScheduled = value;
				// Example: CanBeStarted true, scheduled true, IsCompleted false gives true; any of
				// the three failing gives false.
				jobTime.CanBeRunNext = CanBeStarted && QueuedJob.IsScheduled && !IsCompleted;
				jobDetailControlProvider?.SetIsScheduledForChildren(QueuedJob, value);
			}
		}

		public bool IsSelected {
			get => Get<bool>();
			set => Set(value);
		}

		public bool IsSchedulable {
			get => Get<bool>();
			private set => Set(value);
		}

		public bool IsCompleted {
			get => Get<bool>();
			private set => Set(value);
		}

		public bool IsOffline {
			get => Get<bool>();
			private set => Set(value);
		}

		public bool IsJobRunning {
			get => Get<bool>();
			private set => Set(value);
		}

		public bool CanBeStarted {
			get => Get<bool>();
			private set => Set(value);
		}

		public bool CanSchedule {
			get => Get<bool>();
			private set => Set(value);
		}

		public bool CanDequeue {
			get => Get<bool>();
			private set => Set(value);
		}

		public string WarningMessage {
			get => Get<string>();
			private set => Set(value);
		}

		public string ErrorMessage {
			get => Get<string>();
			private set => Set(value);
		}

		public int Index {
			get => Get<int>();
			set => Set(value);
		}

		public bool BringToFrontEnabled {
			get => Get<bool>();
			private set => Set(value);
		}

		public bool BringForwardEnabled {
			get => Get<bool>();
			private set => Set(value);
		}

		public bool SendBackEnabled {
			get => Get<bool>();
			private set => Set(value);
		}

		public bool SendToBackEnabled {
			get => Get<bool>();
			private set => Set(value);
		}

		public string CurrentActivity {
			get => Get<string>();
			set => Set(value);
		}

		public double CurrentProgress {
			get => Get<double>();
			set => Set(value);
		}

		public TimeSpan? DisplayTime {
			get => Get<TimeSpan?>();
			set => Set(value);
		}

		public Guid LayerGuid {
			get => Get<Guid>();
			set => Set(value);
		}

		public object JobDetailControl {
			get => jobDetailControl;
			set {
				if (jobDetailControl != value) {
					jobDetailControl = value;
					OnPropertyChanged(nameof(JobDetailControl));
					// Assigning a non-null control clears the expanded flag, while assigning null
					// leaves it as it was.
					JobDetailControlExpanded = JobDetailControlExpanded && jobDetailControl == null;
				}
			}
		}

		public bool JobDetailControlExpanded {
			get => Get<bool>();
			set => Set(value);
		}

		public IMapsCommand DequeueCommand { get; }

		public IMapsCommand BringToFrontCommand { get; }

		public IMapsCommand BringForwardCommand { get; }

		public IMapsCommand SendBackCommand { get; }

		public IMapsCommand SendToBackCommand { get; }

		public IMapsCommand SendToPositionCommand { get; }

		public JobQueuedViewModel(IJob job, IDispatcherService dispatcherSvc, IJobDirector jobDirector, IJobDetailControlProvider provider)
		{
			this.dispatcherService = dispatcherSvc;
			QueuedJob = job;
			this.jobDirector = jobDirector;
			this.jobDetailControlProvider = provider;

			// Posted through the dispatcher, so JobDetailControl is still null when the
			// constructor returns.
			GetJobDetailControl(jobDetailControlProvider);

			QueuedJob.PropertyChanged += QueuedJob_PropertyChanged;
			this.jobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;

			// jobTime must be set before anything can run the IsScheduled setter, which writes to
			// it.
			jobTime = this.jobDirector.TimeManager.GetJobTime(job.Guid);
			jobTime.TimeChanged += JobTime_TimeChanged;
			DisplayTime = jobTime.DisplayTime;

			DequeueCommand = new MapsCommand((_) => Dequeue(), nameof(DequeueCommand));
			BringToFrontCommand = new MapsCommand((_) => BringToFront(), nameof(BringToFrontCommand));
			BringForwardCommand = new MapsCommand((_) => BringForward(), nameof(BringForwardCommand));
			SendBackCommand = new MapsCommand((_) => SendBack(), nameof(SendBackCommand));
			SendToBackCommand = new MapsCommand((_) => SendToBack(), nameof(SendToBackCommand));
			// The parameter is unboxed to int, so a null or non-int argument throws when the
			// command runs.
			SendToPositionCommand = new MapsCommand((param) => SendToPosition((int)param), nameof(SendToPositionCommand));
			// Runs after every command exists and jobTime is set, so the initial state is built
			// from complete fields.
			UpdateState();
		}

		/// <summary>
		/// jobIndex is zero-based within a queue of jobsQueuedCount jobs.
		/// </summary>
		public void UpdateDirectorState(JobState jobDirectorState, bool isJobRunning, bool isJobSelected, int jobIndex, int jobsQueuedCount)
		{
			// Example: index 0 of 3 disables both forward moves and enables both backward moves,
			// and index 0 of 1 disables all four.
			BringForwardEnabled = jobIndex > 0;
			BringToFrontEnabled = jobIndex > 0;
			SendBackEnabled = jobIndex < jobsQueuedCount - 1;
			SendToBackEnabled = jobIndex < jobsQueuedCount - 1;

			switch (jobDirectorState) {
				case JobState.Paused:
					IsJobRunning = false;
					break;
				case JobState.Running:
					IsJobRunning = isJobRunning;
					break;
				// Any director state other than Paused or Running disables all four reorder moves,
				// whatever the position.
				default:
					BringForwardEnabled = false;
					BringToFrontEnabled = false;
					SendBackEnabled = false;
					SendToBackEnabled = false;
					IsJobRunning = false;
					break;
			}

			IsSelected = isJobSelected;
			// Uses the isJobRunning argument rather than IsJobRunning, so a paused director can
			// still report activity and progress here.
			CurrentActivity = isJobRunning ? this.jobDirector.CurrentActivityDescription : string.Empty;
			CurrentProgress = isJobRunning ? this.jobDirector.Progress : 0;

			BringToFrontCommand.CanExecute(BringToFrontEnabled);
			UpdateState();
		}

		public void Dequeue()
		{
			jobDirector.DequeueJob(QueuedJob);
		}

		private void QueuedJob_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Job events can arrive off the UI thread, so the refresh is queued onto the
			// dispatcher before bound properties change.
			dispatcherService.BeginInvoke(() => {
				UpdateState();
				// IsScheduled has no stored value of its own, so its change must be raised here
				// when the job reports it.
				if (e.PropertyName == nameof(QueuedJob.IsScheduled)) {
					OnPropertyChanged(nameof(IsScheduled));
				}
			});
		}

		private void JobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
		{
			dispatcherService.BeginInvoke(UpdateState);
		}

		private void JobTime_TimeChanged(object sender, EventArgs e)
		{
			// Copies the time entry's DisplayTime into the bound property each time the entry
			// signals a change.
			DisplayTime = jobTime.DisplayTime;
		}

		private void BringToFront()
		{
			jobDirector.BringJobToFront(QueuedJob);
		}

		private void BringForward()
		{
			jobDirector.BringJobForward(QueuedJob);
		}

		private void SendBack()
		{
			jobDirector.SendJobBack(QueuedJob);
		}

		private void SendToBack()
		{
			jobDirector.SendJobToBack(QueuedJob);
		}

		private void SendToPosition(int position)
		{
			jobDirector.SendJobToPosition(QueuedJob, position);
		}

		private void GetJobDetailControl(IJobDetailControlProvider provider)
		{
			dispatcherService.BeginInvoke(() =>
			{
				JobDetailControl = provider?.GetJobDetailControl(QueuedJob);
			});
		}

		protected override void OnDispose(bool disposing)
		{
			// Only the managed event subscriptions are undone, so the job, director and time entry
			// stop holding a reference to this object.
			if (disposing)
			{
				if (QueuedJob != null)
				{
					QueuedJob.PropertyChanged -= QueuedJob_PropertyChanged;
				}

				if (jobTime != null)
				{
					jobTime.TimeChanged -= JobTime_TimeChanged;
				}

				jobDirector.CurrentJobChanged -= JobDirector_CurrentJobChanged;
			}

			base.OnDispose(disposing);
		}
	}
}
