/*
 * Presents the job director's queue and run state to a WPF job queue tab and passes user actions
 * back to the director. Most director events lead to UpdateStateInternal. That method recomputes
 * the enable flags, pushes the new state to each queue item, rebuilds the post-acquisition and
 * post-processing lists on the dispatcher, and refreshes the job count and time estimate. Queue
 * changes rebuild JobsQueued but reuse the existing item view models, so the selection survives a
 * reorder. Data space changes restart a one-second one-shot timer, so a burst of changes ends in a
 * single disk space and time estimation pass. Drag and drop, bring forward and send back are
 * passed on to the item view models' own commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Services.JobControl;
using GongSolutions.Wpf.DragDrop;
using Maps.Common;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Common.Utils;
using Maps.LoggingService;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.ViewModels;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Log = Maps.Plugins.Services.Log;

namespace Maps.UI.ViewModels.JobControlViewModels
{
    /// <summary>
    /// Implements IDropTarget so the queue list can take drops of its own items and reorder them.
    /// </summary>
    public class JobQueueTabViewModel : ViewModelBase, IDropTarget
    {
        #region Attributes

        private readonly IPerseusApplication application;

        private readonly IJobControlPostAcquisitionContainerService jobControlPostAcquisitionService;
        
        private readonly IJobDirector jobDirector;
        private readonly IDispatcherService dispatcherService;
        private readonly IApplicationService applicationService;
        private readonly IJobControlSettings jobControlSettings;
        /// <summary>
        /// One-shot timer (AutoReset false). Each data space change restarts it, so the estimation
        /// runs only once changes have stopped for one second.
        /// </summary>
        private readonly System.Timers.Timer checkTimeAndSpaceDebounceTimer;
        /// <summary>
        /// Repeating one-second tick that re-raises TimeElapsed while a run is in progress.
        /// UpdateElapsedTimeTimer starts and stops it.
        /// </summary>
        private readonly System.Timers.Timer elapsedTimeTimer;
        /// <summary>
        /// Read once in the constructor. When false, the elapsed timer is never started and
        /// IsElapsedTimeVisible stays false.
        /// </summary>
        private readonly bool isElapsedTimeEnabled;

        /// <summary>
        /// Set while ChangeScheduledJobs flips many jobs at once. While it is set, the JobScheduled
        /// and DataSpaceNeededChanged handlers skip their per-job work, and the count and estimates
        /// are refreshed once afterwards instead.
        /// </summary>
        private bool suspendJobEvents;
        private readonly object lockDebounceTimer = new();
        /// <summary>
        /// Guards the snapshot of the director's queue and the per-item state push in
        /// UpdateStateInternal.
        /// </summary>
        private readonly object jobQueueLock = new();

        /// <summary>
        /// Keeps the low disk space dialog to a single showing until a later estimate finds enough
        /// space.
        /// </summary>
        private bool warningGiven;

        public string StartText { get; set; } = "JobQueueTabView.RUN";

        public string StopText { get; set; } = "JobQueueTabView.STOP";

        public bool PostActionsControlsIsVisible { get; set; } = true;

        public bool SelectButtonsAreVisible { get; set; } = true;

        private bool startEnabled;

        private bool stopEnabled;

        private bool jobQueueEnabled;

        private bool clearQueueEnabled;

        private bool bringForwardEnabled;

        private bool sendBackEnabled;

        private JobQueuedViewModel selectedQueueItem;

        private bool inProgress;
        /// <summary>
        /// Replaced by CancelDiskEstimation before each space estimate, so starting a new estimate
        /// cancels the one still running. Set to null on dispose.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new();
        private readonly object cancelLock = new();

        #endregion

        #region Services

        /// <summary>
        /// These services are looked up through MapsServices on every access, not cached in fields.
        /// </summary>
        private ILicenseService licenseService => MapsServices.GetService<ILicenseService>();

        private IConfigurationService configurationService => MapsServices.GetService<IConfigurationService>();

       private ILoggingService loggingService => MapsServices.GetService<ILoggingService>();
       
        #endregion

        #region public properties

        /// <summary>
        /// A computed property raises no change by itself, so PostAcquisitions_CollectionChanged
        /// raises it whenever the collection changes.
        /// </summary>
        public bool HasPostAcquisitions => PostAcquisitions.Count != 0;

        public bool IsMicroscopeConnected => this.application.ActiveMicroscopeManager.IsConnected;

        /// <summary>
        /// These read straight through to the director. Their change notifications come from the
        /// director event handlers: ProgressChanged raises Progress and TimeRemaining, and
        /// StateChanged raises TimeRemaining.
        /// </summary>
        public double Progress => jobDirector.Progress;

        public string CurrentActivityDescription => jobDirector.CurrentActivityDescription;

        public bool UseRunButtons
        {
            get => Get<bool>(nameof(UseRunButtons));

            set => Set(value, nameof(UseRunButtons));
        }

        public bool MissingEstimation
        {
            get => Get<bool>(nameof(MissingEstimation));

            set => Set(value, nameof(MissingEstimation));
        }

        public TimeSpan? TotalEstimation
        {
            get => Get<TimeSpan?>(nameof(TotalEstimation));

            set => Set(value, nameof(TotalEstimation));
        }

        /// <summary>
        /// Re-raised once per second by the elapsed timer while InProgress is true.
        /// </summary>
        public TimeSpan? TimeElapsed => jobDirector.TimeElapsed;

        public TimeSpan? TimeRemaining => jobDirector.TimeRemaining;

        /// <summary>
        /// Its change is raised by UpdateElapsedTimeTimer at the end of each state update.
        /// </summary>
        public bool IsElapsedTimeVisible => isElapsedTimeEnabled && InProgress;

        /// <summary>
        /// Raises a change only when the value really differs. StopEnabled, JobQueueEnabled and
        /// ClearQueueEnabled notify on every set.
        /// </summary>
        public bool StartEnabled
        {
            get => startEnabled;
            private set
            {
                if (startEnabled != value)
                {
                    startEnabled = value;
                    OnPropertyChanged("StartEnabled");
                }
            }
        }

        public bool StopEnabled
        {
            get => stopEnabled;
            private set
            {
                stopEnabled = value;
                OnPropertyChanged("StopEnabled");
            }
        }

        public bool StopSupported
        {
            get => Get<bool>(nameof(StopSupported));
            private set => Set<bool>(value, nameof(StopSupported));
        }

        public bool JobQueueEnabled
        {
            get => jobQueueEnabled;
            private set
            {
                jobQueueEnabled = value;
                OnPropertyChanged("JobQueueEnabled");
            }
        }

        public bool ClearQueueEnabled
        {
            get => clearQueueEnabled;
            private set
            {
                clearQueueEnabled = value;
                OnPropertyChanged("ClearQueueEnabled");
            }
        }

        public bool BringForwardEnabled
        {
            get => bringForwardEnabled;
            private set
            {
                if (bringForwardEnabled != value)
                {
                    bringForwardEnabled = value;
                    OnPropertyChanged("BringForwardEnabled");
                }
            }
        }

        public bool SendBackEnabled
        {
            get => sendBackEnabled;
            private set
            {
                if (sendBackEnabled != value)
                {
                    sendBackEnabled = value;
                    OnPropertyChanged("SendBackEnabled");
                }
            }
        }

        public IJob CurrentQueueItem => this.jobDirector.CurrentJob;

        /// <summary>
        /// A new selection recomputes the whole state, because each item's selected flag and the
        /// BringForward/SendBack availability depend on it.
        /// </summary>
        public JobQueuedViewModel SelectedQueueItem
        {
            get => selectedQueueItem;
            set
            {
                if (selectedQueueItem != value)
                {
                    selectedQueueItem = value;
                    UpdateState();
                    OnPropertyChanged("SelectedQueueItem");
                }
            }
        }

        /// <summary>
        /// Set by UpdateStateInternal. It is false only in the Queued state and true in InProgress
        /// and every other state, Stopping included.
        /// </summary>
        public bool InProgress
        {
            get => inProgress;
            set
            {
                inProgress = value;
                OnPropertyChanged("InProgress");
            }
        }

        public bool IsStopping
        {
            get => Get<bool>(nameof(IsStopping));
            private set => Set<bool>(value, nameof(IsStopping));
        }

        public bool IsPreempting
        {
            get => Get<bool>(nameof(IsPreempting));
            private set => Set<bool>(value, nameof(IsPreempting));
        }

        public int JobCount
        {
            get => Get<int>(nameof(JobCount));
            private set => Set<int>(value, nameof(JobCount));
        }

        public DiskSpaceInfo DiskSpaceNeeded
        {
            get => Get<DiskSpaceInfo>(nameof(DiskSpaceNeeded));
            private set => Set<DiskSpaceInfo>(value, nameof(DiskSpaceNeeded));
        }


        public ObservableCollection<PostAcquisitionViewModel> PostAcquisitions { get; }

        public ObservableCollection<PostProcessingViewModel> PostProcessings { get; }

        public ObservableCollection<JobQueuedViewModel> JobsQueued { get; }

        public ICommand StartCommand { get; }

        public ICommand StopCommand { get; }

        public IMapsAsyncCommand ScheduleAllCommand { get; }

        public IMapsAsyncCommand DeScheduleAllCommand { get; }

        public ICommand BringForwardCommand { get; }

        public ICommand SendBackCommand { get; }

        /// <summary>
        /// CanExecute for both schedule-all commands: true when at least one queued item can change
        /// its scheduled flag. UpdateStateInternal asks the commands to re-query it.
        /// </summary>
        private bool CanUpdateSchedule()
        {
            return JobsQueued.Any(jobVM => jobVM.CanSchedule);
        }

        /// <summary>
        /// Sets IsScheduled on every schedulable item on a thread-pool thread, with job events
        /// suspended, and leaves the other items unchanged. It then recounts once. After the await,
        /// the space and time estimation runs at once instead of going through the debounce timer.
        /// </summary>
        private async Task ChangeScheduledJobs(bool schedule = true)
        {
            await Task.Run(() =>
            {
                suspendJobEvents = true;
                foreach (JobQueuedViewModel vm in JobsQueued)
                {
                    if (vm.CanSchedule)
                    {
                        vm.IsScheduled = schedule;
                    }
                }

                suspendJobEvents = false;
                UpdateJobCount();
            });

            DataSpaceAndTimeUpdateNeeded();
        }

        /// <summary>
        /// Backed directly by the settings object. An outside change to the setting and a project
        /// change both re-raise this property.
        /// </summary>
        public bool ShowCompleted
        {
            get => jobControlSettings.ShowCompletedJobs;
            set
            {
                if (jobControlSettings.ShowCompletedJobs != value)
                {
                    jobControlSettings.ShowCompletedJobs = value;
                    OnPropertyChanged(nameof(ShowCompleted));
                }
            }
        }

        public void Start()
        {
            jobDirector.Start();
        }

        /// <summary>
        /// If a job is running that reports it cannot be stopped, the user is asked to confirm
        /// first. Any answer other than Yes returns without calling the director.
        /// </summary>
        public void Stop()
        {
            if (CurrentQueueItem != null && !StopSupported)
            {
                var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog(
                    "Job queue stop",
                    "The current job cannot be stopped. Do you still want to stop the job queue processing? It will be stopped after the current job finishes.",
                    MessageDialog.ButtonPreset.YesNo,
                    MessageDialog.DialogIcon.Question);
                // Renames the default button of the Yes/No preset. Single throws if the preset has
                // no default button or has more than one.
                dialog.Buttons.Single(button => button.IsDefault).Text = "Stop job queue";
                dialog.ShowDialog();
                if (dialog.Result != MessageDialog.Result.Yes)
                {
                    return;
                }
            }
            this.jobDirector.Stop();
        }

        #endregion            //Public properties

        /// <summary>
        /// Hooks up every event source, and OnDispose undoes each one. It ends with UpdateState,
        /// which must come after jobDirector is assigned because it reads the director's state and
        /// queue.
        /// </summary>
        public JobQueueTabViewModel(IPerseusApplication app, IJobDirector jobDirector)
        {
            JobsQueued = new ObservableCollection<JobQueuedViewModel>();
            PostAcquisitions = new ObservableCollection<PostAcquisitionViewModel>();

            PostAcquisitions.CollectionChanged += PostAcquisitions_CollectionChanged;

            app.ActiveMicroscopeManager.IsConnectedChanged += ActiveMicroscopeManager_IsConnectedChanged;
                        
            this.PostProcessings = new ObservableCollection<PostProcessingViewModel>();
            this.application = app;
            this.jobControlPostAcquisitionService = MapsServices.GetService<IJobControlPostAcquisitionContainerService>();
            this.dispatcherService = MapsServices.GetService<IDispatcherService>();            
            this.jobControlSettings = configurationService.GetSettings<IJobControlSettings>();
            this.applicationService = MapsServices.GetService<IApplicationService>();
            var jct = MapsServices.GetService<IJobControlTimeEstimationContainerService>();
            this.isElapsedTimeEnabled = jct.IsElapsedTimeEnabled;

            application.ProjectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;
            jobControlSettings.PropertyChanged += JobControlSettings_PropertyChanged;

            this.checkTimeAndSpaceDebounceTimer = new System.Timers.Timer
            {
                Interval = 1000,
                AutoReset = false,
            };
            this.checkTimeAndSpaceDebounceTimer.Elapsed += CheckTimeAndSpaceDebounceTimer_Elapsed;

            this.elapsedTimeTimer = new System.Timers.Timer
            {
                Interval = 1000,
                AutoReset = true,
            };
            this.elapsedTimeTimer.Elapsed += ElapsedTimeTimerOnElapsed;


            this.StartCommand = new MapsCommand(arg =>
            {
                Start();
            });

            this.StopCommand = new MapsCommand(arg =>
            {
                Stop();
            });
            
            this.ScheduleAllCommand = new MapsAsyncCommand(() =>
            {
                return ChangeScheduledJobs(true);
            }, CanUpdateSchedule);
            
            this.DeScheduleAllCommand = new MapsAsyncCommand(() =>
            {
                return ChangeScheduledJobs(false);
            }, CanUpdateSchedule);

            // Passes the call to the selected item's own command. BringForwardEnabled is false
            // when nothing is selected.
            this.BringForwardCommand = new MapsCommand(arg =>
            {
                this.SelectedQueueItem.BringForwardCommand.Execute(null);
            });


            // Same pattern as BringForwardCommand, guarded by SendBackEnabled.
            this.SendBackCommand = new MapsCommand(arg =>
            {
                this.SelectedQueueItem.SendBackCommand.Execute(null);
            });

            this.jobControlPostAcquisitionService.PostAcquisitionActivationChanged += JobControlPluginContainerService_PostAcquisitionActivationChanged;
            
            this.jobDirector = jobDirector;
            this.jobDirector.CurrentActivityDescriptionChanged += JobDirector_CurrentActivityDescriptionChanged;
            this.jobDirector.ProgressChanged += jobDirector_ProgressChanged;

            this.jobDirector.QueuedJobsChanged += JobDirector_QueuedJobsChanged;
            this.jobDirector.DataSpaceNeededChanged += JobDirector_DataSpaceNeededChanged;
            this.jobDirector.StateChanged += JobDirector_StateChanged;
            this.jobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;
            this.jobDirector.CanStartChanged += jobDirector_CanStartChanged;
            this.jobDirector.JobScheduled += JobDirector_JobScheduled;
            this.jobDirector.TimeManager.TotalTimeChanged += TimeManager_TotalTimeChanged;


            UpdateState();
        }

        /// <summary>
        /// Detaches from the director, time manager, post-acquisition service, settings, timers,
        /// project watcher and microscope manager, and releases the cancellation source.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.jobDirector.CurrentActivityDescriptionChanged -= JobDirector_CurrentActivityDescriptionChanged;
                this.jobDirector.ProgressChanged -= jobDirector_ProgressChanged;
                this.jobDirector.QueuedJobsChanged -= JobDirector_QueuedJobsChanged;
                this.jobDirector.DataSpaceNeededChanged -= JobDirector_DataSpaceNeededChanged;
                this.jobDirector.StateChanged -= JobDirector_StateChanged;
                this.jobDirector.CurrentJobChanged -= JobDirector_CurrentJobChanged;
                this.jobDirector.CanStartChanged -= jobDirector_CanStartChanged;
                this.jobDirector.JobScheduled -= JobDirector_JobScheduled;
                this.jobDirector.TimeManager.TotalTimeChanged -= TimeManager_TotalTimeChanged;
                this.jobControlPostAcquisitionService.PostAcquisitionActivationChanged -= JobControlPluginContainerService_PostAcquisitionActivationChanged;

                this.jobControlSettings.PropertyChanged -= JobControlSettings_PropertyChanged;

                this.elapsedTimeTimer.Elapsed -= ElapsedTimeTimerOnElapsed;
                this.checkTimeAndSpaceDebounceTimer.Elapsed -= CheckTimeAndSpaceDebounceTimer_Elapsed;
                this.application.ProjectWatcher.ProjectChanged -= ProjectWatcher_ProjectChanged;

                PostAcquisitions.CollectionChanged -= PostAcquisitions_CollectionChanged;
                application.ActiveMicroscopeManager.IsConnectedChanged -= ActiveMicroscopeManager_IsConnectedChanged;
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
            }

            base.OnDispose(disposing);
        }

        private void JobControlSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IJobControlSettings.ShowCompletedJobs):
                    OnPropertyChanged(nameof(ShowCompleted));
                    break;
                default:
                    break;
            }
        }

        private void ActiveMicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(IsMicroscopeConnected));
        }

        private void PostAcquisitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("HasPostAcquisitions");
        }

        /// <summary>
        /// System.Timers ticks arrive on a pool thread, so the notification is posted to the UI
        /// thread through BeginInvoke.
        /// </summary>
        private void ElapsedTimeTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            DispatcherService.BeginInvoke(() => UpdateElapsedTime());
        }

    
        private void TimeManager_TotalTimeChanged(object sender, EventArgs e)
        {
            UpdateTimeEstimation();
        }


        /// <summary>
        /// Finds the matching row by name and plugin guid. SingleOrDefault throws if two rows match
        /// both. If no row matches, a warning is logged and nothing is refreshed.
        /// </summary>
        private void JobControlPluginContainerService_PostAcquisitionActivationChanged(object sender, PostAcquisitionEventArgs e)
        {
            var postAcquisitionAction = PostAcquisitions.SingleOrDefault(p => p.PostAcquisitionName == e.Name && p.PluginGuid == e.PluginGuid);
            if (postAcquisitionAction != null)
            {
                postAcquisitionAction.NotifyPostAcquisitionActivationChanged();
            }
            else
            {
                loggingService.LogWarning($"Post acquisition action update was not refreshed. Registered post acquisitions : {PostAcquisitions}");
            }
        }

        /// <summary>
        /// Copies the time manager's missing-times flag and total into bindable properties. It runs
        /// after every state update and on each TotalTimeChanged.
        /// </summary>
        private void UpdateTimeEstimation()
        {
            MissingEstimation = jobDirector.TimeManager.MissingTimes;
            TotalEstimation = jobDirector.TimeManager.GetTotalTime();
        }

        private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            OnPropertyChanged(nameof(ShowCompleted));
        }

        private void JobDirector_CurrentActivityDescriptionChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        private void JobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
        {
            UpdateState();
            OnPropertyChanged("CurrentQueueItem");
        }

        private void JobDirector_StateChanged(object sender, EventArgs e)
        {
            UpdateState();
            OnPropertyChanged("TimeRemaining");
        }


        /// <summary>
        /// Runs synchronously on the UI thread. It rebuilds JobsQueued in the director's order,
        /// reusing the view model of any job already shown and creating one otherwise. For example,
        /// shown [A,B,C] and director [C,A,D] give [C,A,new D], and B's view model is disposed. The
        /// selection is restored by job, or becomes null if that job left the queue.
        /// </summary>
        private void JobDirector_QueuedJobsChanged(object sender, EventArgs e)
        {
            dispatcherService.Invoke(() =>
            {
                IJob? previousSelectedJob = SelectedQueueItem?.QueuedJob;

                List<JobQueuedViewModel> jobsVMCache = JobsQueued.ToList();
                JobsQueued.Clear();
                jobDirector.QueuedJobs.ToList().ForEach(job =>
                      JobsQueued.Add(jobsVMCache.FirstOrDefault(jobVM => jobVM.QueuedJob == job) ?? new JobQueuedViewModel(job, dispatcherService, jobDirector, GetJobDetailProvider(job)))
                );
                // Disposes only the cached view models that were not re-added in the loop above.
                jobsVMCache.Except(JobsQueued).ToList().ForEach(vm => vm.Dispose());
                SelectedQueueItem = JobsQueued.FirstOrDefault(job => job.QueuedJob == previousSelectedJob);
                UpdateState();
            });
        }

        /// <summary>
        /// Asks the plugin container for a provider whose CanServe accepts this job. The nullable
        /// result goes to the item view model as it is.
        /// </summary>
        private IJobDetailControlProvider? GetJobDetailProvider(IJob job)
        {
            return application.PluginContainer.GetService<IJobDetailControlProvider>(provider => provider.CanServe(job));
        }

        /// <summary>
        /// Does not estimate at once: it restarts the one-second debounce timer. It does nothing
        /// while a bulk schedule change is under way.
        /// </summary>
        private void JobDirector_DataSpaceNeededChanged(object sender, EventArgs e)
        {
            if (suspendJobEvents)
                return;
            CheckTimeAndSpaceDebounced();
        }

        /// <summary>
        /// async void, so callers cannot await it. It runs the space and time estimates at the same
        /// time, and each of them logs its own estimation errors.
        /// </summary>
        private async void DataSpaceAndTimeUpdateNeeded()
        {
            await Task.WhenAll(new Task[] { CheckAvailableSpaceAsync(), CalculateTimeNeeded() });
        }

        private void jobDirector_ProgressChanged(object sender, EventArgs e)
        {
            UpdateState();
            OnPropertyChanged("Progress");
            OnPropertyChanged("TimeRemaining");
        }

        private void jobDirector_CanStartChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// The count refresh is posted to the dispatcher unless a bulk change is under way. The
        /// time estimate is refreshed at once, except while the director is InProgress.
        /// </summary>
        private void JobDirector_JobScheduled(object? sender, JobEventArgs e)
        {
            if (!suspendJobEvents)
            {
                dispatcherService.BeginInvoke(() => UpdateJobCount());
            }
            
            if(jobDirector.State != JobState.InProgress)
            {
                UpdateTimeEstimation();
            }
        }

        private void UpdateState()
        {
            UpdateStateInternal();
        }

        /// <summary>
        /// Central refresh for director events and selection changes. The queue snapshot taken
        /// under jobQueueLock is used again for ClearQueueEnabled. The selected item's
        /// BringForward/SendBack flags are read only after each item has received the new director
        /// state.
        /// </summary>
        private void UpdateStateInternal()
        {
            this.StopEnabled = this.jobDirector.CanStop;
            this.StartEnabled = this.jobDirector.CanStart;
            
            IsPreempting = this.jobDirector.IsPreempting;
            List<IJob> queuedJobs;
            lock (jobQueueLock)
            {
                queuedJobs = jobDirector.QueuedJobs.ToList();

                // Each item gets the director state, whether it is the running job, whether it is
                // selected, its index and the queue length. A job missing from the snapshot gets
                // index -1 from IndexOf.
                this.JobsQueued.ToList().ForEach(x => x.UpdateDirectorState(
                    jobDirector.State,
                    this.CurrentQueueItem == x.QueuedJob,
                    this.SelectedQueueItem == x,
                    queuedJobs.IndexOf(x.QueuedJob),
                    queuedJobs.Count)
                );
            }
            // Queued is the only state that enables queue editing. InProgress keeps StopEnabled as
            // the director reports it but turns off Start. Any other state, such as Stopping,
            // turns off start, stop and queue editing, which overrides the values set above.
            switch (this.jobDirector.State)
            {
                case JobState.Queued:
                    JobQueueEnabled = true;
                    InProgress = false;
                    break;
                case JobState.InProgress:
                    StartEnabled = false;
                    JobQueueEnabled = false;
                    InProgress = true;
                    break;
                default:
                    StartEnabled = false;
                    StopEnabled = false;
                    JobQueueEnabled = false;
                    InProgress = true;
                    break;
            }

            // Both bound lists are rebuilt from scratch on every state update. Invoke blocks until
            // the UI thread has finished, so the flags below are set after the rebuild.
            dispatcherService.Invoke(() =>
            {
                PostAcquisitions.Clear();

                var postAcquisitionActions = jobControlPostAcquisitionService?.GetPostAcquisitionActions(application.ActiveMicroscopeManager.PluginGuid);
                if (postAcquisitionActions != null)
                {
                    foreach (var postAcquisitionAction in postAcquisitionActions)
                    {
                        PostAcquisitions.Add(new PostAcquisitionViewModel(postAcquisitionAction.Key, application.ActiveMicroscopeManager.PluginGuid, postAcquisitionAction.Value));
                    }
                }

                PostProcessings.Clear();

                // The extract option needs both its license and a connected microscope; the
                // stitching option needs only its license.
                var mdhtIsAllowed = licenseService.GetLicense(LicenseOptionName.ScanExtract).IsActivated && this.IsMicroscopeConnected;
                var stitcherIsAllowed = licenseService.GetLicense(LicenseOptionName.StitchExport).IsActivated;
                // UpdateAutostitchEnabled serves as the row's read/write callback for the
                // stitching setting.
                PostProcessings.Add(new PostProcessingViewModel("PostProcessingOptions.StitchTileSetsWhenDone", UpdateAutostitchEnabled, mdhtIsAllowed, stitcherIsAllowed));

                ScheduleAllCommand.RaiseCanExecuteChanged();
                DeScheduleAllCommand.RaiseCanExecuteChanged();
            });

            BringForwardEnabled = SelectedQueueItem != null && SelectedQueueItem.BringForwardEnabled;
            SendBackEnabled = SelectedQueueItem != null && SelectedQueueItem.SendBackEnabled;

            // Uses the same snapshot the items were updated from, not a new read of the queue.
            ClearQueueEnabled = EnabledClearQueue(queuedJobs);
            IsStopping = this.jobDirector.State == JobState.Stopping;
            StopSupported = this.jobDirector.CurrentJobSupportsStop;

            UpdateJobCount();
            UpdateTimeEstimation();
            UpdateElapsedTimeTimer();
        }

        /// <summary>
        /// Keeps the tick running only while InProgress, without restarting a timer that is already
        /// running, then re-raises visibility.
        /// </summary>
        private void UpdateElapsedTimeTimer()
        {
            if (!isElapsedTimeEnabled)
                return;

            if (!InProgress && elapsedTimeTimer.Enabled)
            {
                elapsedTimeTimer.Stop();
            }
            else if (InProgress && !elapsedTimeTimer.Enabled)
            {
                elapsedTimeTimer.Start();
            }

            OnPropertyChanged(nameof(IsElapsedTimeVisible));
        }

        /// <summary>
        /// Counts jobs that are scheduled and not postponed. For example, three scheduled jobs, one
        /// of them postponed, plus one unscheduled job, give 2.
        /// </summary>
        private void UpdateJobCount()
        {
            IList<IJob> queuedJobs = jobDirector.QueuedJobs;
            JobCount = queuedJobs.Count(job => job.JobState != JobState.Postponed && job.IsScheduled);
        }


        /// <summary>
        /// Returns false for an empty queue, or when the only queued job is the running one
        /// (matched by Guid); otherwise true. For example, [running X] gives false and [running X,
        /// Y] gives true.
        /// </summary>
        private bool EnabledClearQueue(IList<IJob> queuedJobs)
        {
            if (queuedJobs.Count == 0)
            {
                return false;
            }

            if (queuedJobs.Count == 1 && jobDirector.CurrentJob != null)
            {
                if (queuedJobs[0].Guid.Equals(jobDirector.CurrentJob.Guid))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stop followed by Start resets the one-second countdown. The lock keeps callers on
        /// different threads from interleaving the two calls.
        /// </summary>
        private void CheckTimeAndSpaceDebounced()
        {
            lock (lockDebounceTimer)
            {
                checkTimeAndSpaceDebounceTimer?.Stop();
                checkTimeAndSpaceDebounceTimer?.Start();
            }
        }

        /// <summary>
        /// Fires once on a pool thread one second after the last restart, and posts the estimation
        /// to the UI thread.
        /// </summary>
        private void CheckTimeAndSpaceDebounceTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            DispatcherService.BeginInvoke(() => DataSpaceAndTimeUpdateNeeded());
        }

        /// <summary>
        /// Ticks that arrive after the run ended raise nothing.
        /// </summary>
        private void UpdateElapsedTime()
        {
            if(inProgress)
                OnPropertyChanged(nameof(TimeElapsed));
        }

        /// <summary>
        /// Errors are logged, not rethrown, so Task.WhenAll in DataSpaceAndTimeUpdateNeeded does
        /// not fault because of the time estimate.
        /// </summary>
        private async Task CalculateTimeNeeded()
        {
            try
            {
                await this.jobDirector.CalculateTimeNeededForJobsAsync();
            }
            catch (Exception ex)
            {
                Log.Error(this, "Error occured during job time estimation.", ex);
            }
        }



        /// <summary>
        /// Reads the free space first, then cancels any running estimate before starting a new one.
        /// An OperationCanceledException is swallowed and leaves DiskSpaceNeeded unchanged, and
        /// other exceptions inside the try are logged.
        /// </summary>
        private async Task CheckAvailableSpaceAsync()
        {
            long spaceAvailable = applicationService.GetAvailableDiskSpace();
            long requiredSpace = 0;
            try
            {
                CancelDiskEstimation();
                // Task.Run unwraps the Task<long> returned by the director, so requiredSpace
                // receives the number itself. The token is read from the field when the lambda
                // runs.
                requiredSpace = await Task.Run(() =>
                {
                    return jobDirector.CalculateRequiredSpaceForJobsAsync(cancellationTokenSource.Token);
                });

                DiskSpaceNeeded = new DiskSpaceInfo(requiredSpace, spaceAvailable, requiredSpace);

                if (DiskSpaceNeeded.NotEnoughSpace)
                {
                    if (!warningGiven)
                    {
                        warningGiven = true;
                        var message = $"Available disk space is less than estimated {Formatters.FormatByteSize(DiskSpaceNeeded.TotalSpaceNeeded)} for all selected jobs. The job might not complete if you run it. You can free space by deleting old projects or you can reduce the amount of memory needed by running fewer jobs at one time.";

                        DialogService.ShowMessage("Low disk space", message, MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Warning);
                    }
                }
                else
                {
                    warningGiven = false; //reset the warning so that if a large job is scheduled later, then deleting jobs and scheduling another large one, a new warning will be given.
                }
            }
            catch (OperationCanceledException)
            { }
            catch (Exception ex)
            {
                Log.Error(this, "Error occured during job space estimation.", ex);
            }

        }

        /// <summary>
        /// Under cancelLock: cancels and disposes the current source, then installs a new one whose
        /// token the next estimate uses.
        /// </summary>
        private void CancelDiskEstimation()
        {
            lock (cancelLock)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
            }
        }

        #region Post Processing Handling

        /// <summary>
        /// Works as both getter and setter. Null only reads the stitching setting; a value is
        /// written first. Either way, the stored setting is returned.
        /// </summary>
        private bool UpdateAutostitchEnabled(bool? arg)
        {
            if (arg.HasValue)
            {
                this.configurationService.GetSettings<IStitchingSettings>().Autostitch = arg.Value;
            }

            return this.configurationService.GetSettings<IStitchingSettings>().Autostitch;
        }
        #endregion

        /// <summary>
        /// Shows an insert marker and a move effect only when a queue item is dragged over another
        /// queue item. Any other drag leaves the drop info's effects as they were.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo.Data is JobQueuedViewModel && dropInfo.TargetItem is JobQueuedViewModel)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Drops of anything other than a queue item are ignored. The item moves itself by
        /// receiving the insert index through its SendToPositionCommand.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            if (dropInfo.Data is not JobQueuedViewModel sourceJob)
            {
                return;
            }

            sourceJob.SendToPositionCommand.Execute(dropInfo.InsertIndex);
        }
    }
}
