/*
 * Mirrors the processing manager's state for the UI. Task groups are gathered into one
 * ProjectProcessingViewModel per project, and overall task counts and a completed fraction are
 * exposed as bindable properties. The constructor throws if the processing manager, dispatcher or
 * project service is missing, then loads existing groups, computes counts, picks the current
 * project's entry, and only then subscribes to manager and project events. Event handlers post
 * their work to the UI thread through the dispatcher service and take processingsLock before
 * touching the collection. The current project's entry is kept first in the list, and its Progress
 * is copied into CurrentProcessingProgress.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Plugin.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Decimal = Maps.Common.Types.Decimal;
using Maps.Common.Services;

namespace Maps.UI.ViewModels
{
    public class ProcessingManagerViewModel : ViewModelBase
    {
        #region MEMBERS
        /// <summary>
        /// Object for locking the process lists.
        /// </summary>
        private readonly object processingsLock = new object();

        /// <summary>
        /// The dispatcherService used for invoking operations on the UI thread.
        /// </summary>
        private IDispatcherService dispatcherService => MapsServices.GetService<IDispatcherService>();

        /// <summary>
        /// Looked up from the service locator on every access; the constructor only checks that it
        /// exists at that moment.
        /// </summary>
        Rendario.Applications.Perseus.Interfaces.IProjectService projectService => MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IProjectService>();

        /// <summary>
        /// The singleton of processing manager.
        /// </summary>
        private readonly Rendario.Applications.Perseus.Plugin.Services.ProcessingManager processingManager;

        private bool useProcessingService;
        private bool isAvailable;
        private int taskCount;
        private int completedTaskCount;
        /// <summary>
        /// Backs TotalProcessingProgress: the completed share of all tasks as a fraction from 0 to
        /// 1, not a percentage.
        /// </summary>
        private double totalProcessingProcess;
        private bool showCompletedTilesets;
        /// <summary>
        /// The entry for the open project. This model follows its PropertyChanged, and
        /// UpdateCurrentProject and AddTaskGroup place it at index 0.
        /// </summary>
        private ProjectProcessingViewModel currentProjectProcessing;
        /// <summary>
        /// Copied from the current entry's Progress, and 0 when there is no current entry.
        /// </summary>
        private double currentProcessingProgress;
        #endregion

        #region PROPERTIES

        public ProcessingManagerViewModel(Rendario.Applications.Perseus.Interfaces.IPerseusApplication app)
        {
            // The service must be the concrete ProcessingManager class; any other implementation
            // gives null through "as", and the constructor then throws.
            this.processingManager = app.ServiceContainer.GetService<IProcessingManagerService>() as Rendario.Applications.Perseus.Plugin.Services.ProcessingManager;
            if (this.processingManager == null)
            {
                throw new ArgumentNullException(nameof(processingManager), "Processing manager not available.");
            }
            if (this.dispatcherService == null)
            {
                throw new ArgumentNullException(nameof(dispatcherService), "Dispatcher manager not available.");
            }
            if (this.projectService == null)
            {
                throw new ArgumentNullException(nameof(this.projectService), "Project manager not available.");
            }

            // The collection must exist before LoadTaskGroups fills it.
            this.ProjectProcessingVms = new ObservableCollection<ProjectProcessingViewModel>();
            this.UseProcessingService = this.processingManager.UseProcessingService;
            this.processingManager.UseProcessingServiceChanged += this.ProcessingManager_UseProcessingServiceChanged;
            this.IsAvailable = this.processingManager.IsAvailable;
            // Groups are loaded first so that UpdateCurrentProject can find the open project's
            // entry among them.
            this.LoadTaskGroups();
            this.UpdateTasks();
            this.UpdateCurrentProject();

            // The remaining events are hooked only after the initial snapshot has been taken.
            this.processingManager.AvailabilityChanged += this.ProcessingManager_AvailabilityChanged;
            this.processingManager.TaskGroupAdded += this.ProcessingManager_TaskGroupAdded;
            this.processingManager.TaskGroupRemoved += this.ProcessingManager_TaskGroupRemoved;
            this.processingManager.TaskProcessingChanged += this.ProcessingManager_TaskChanged;

            this.projectService.CurrentProjectChanged += this.ProjectManager_CurrentProjectChanged;
        }

        public ObservableCollection<ProjectProcessingViewModel> ProjectProcessingVms { get; private set; }

        public bool UseProcessingService
        {
            get { return this.useProcessingService; }
            private set
            {
                // Notification is raised only when the value actually changes, as in the other
                // setters below.
                if (this.useProcessingService != value)
                {
                    this.useProcessingService = value;
                    this.OnPropertyChanged(nameof(this.UseProcessingService));
                }
            }
        }

        public bool IsAvailable
        {
            get
            {
                return this.isAvailable;
            }
            private set
            {
                if (this.isAvailable != value)
                {
                    this.isAvailable = value;
                    this.OnPropertyChanged(nameof(this.IsAvailable));
                }
            }
        }

        public int TaskCount
        {
            get
            {
                return this.taskCount;
            }
            set
            {
                if (this.taskCount != value)
                {
                    this.taskCount = value;
                    this.OnPropertyChanged(nameof(this.TaskCount));
                }
            }
        }

        public int CompletedTaskCount
        {
            get
            {
                return this.completedTaskCount;
            }
            set
            {
                if (this.completedTaskCount != value)
                {
                    this.completedTaskCount = value;
                    this.OnPropertyChanged(nameof(this.CompletedTaskCount));
                }
            }
        }

        public double TotalProcessingProgress
        {
            get
            {
                return this.totalProcessingProcess;
            }
            set
            {
                // Compared with a tolerance so that tiny floating-point differences do not raise
                // notifications.
                if (!Decimal.DoubleEqualsWithDelta(this.totalProcessingProcess, value))
                {
                    this.totalProcessingProcess = value;
                    this.OnPropertyChanged(nameof(this.TotalProcessingProgress));
                }
            }
        }

        public bool ShowCompletedTilesets
        {
            get
            {
                return this.showCompletedTilesets;
            }
            set
            {
                if (this.showCompletedTilesets != value)
                {
                    this.showCompletedTilesets = value;
                    this.OnPropertyChanged(nameof(this.ShowCompletedTilesets));
                }
            }
        }

        public ProjectProcessingViewModel CurrentProjectProcessing
        {
            get
            {
                return this.currentProjectProcessing;
            }
            set
            {
                // Switching entries moves the PropertyChanged subscription from the old entry to
                // the new one, so only the current project's progress is followed; the shown
                // progress is then refreshed immediately.
                if (this.currentProjectProcessing != value)
                {
                    if (this.currentProjectProcessing != null)
                    {
                        this.currentProjectProcessing.PropertyChanged -= this.CurrentProjectProcessing_PropertyChanged;
                    }
                    this.currentProjectProcessing = value;
                    if (this.currentProjectProcessing != null)
                    {
                        this.currentProjectProcessing.PropertyChanged += this.CurrentProjectProcessing_PropertyChanged;
                    }
                    this.OnPropertyChanged(nameof(this.CurrentProjectProcessing));
                    this.UpdateCurrentProgress();
                }
            }
        }

        public double CurrentProcessingProgress
        {
            get
            {
                return this.currentProcessingProgress;
            }
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(this.currentProcessingProgress, value))
                {
                    this.currentProcessingProgress = value;
                    this.OnPropertyChanged(nameof(this.CurrentProcessingProgress));
                }
            }
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Called when the plugin has changed whether it uses the processing service or not.
        /// </summary>
        /// <param name="sender">The plugin.</param>
        /// <param name="e">Whether the plugin uses the processing service.</param>
        private void ProcessingManager_UseProcessingServiceChanged(object sender, bool e)
        {
            // The event argument is ignored; the value is read again from the manager.
            this.UseProcessingService = this.processingManager.UseProcessingService;
        }

        /// <summary>
        /// Called when the processing serivce has changed its availability.
        /// </summary>
        /// <param name="sender">The processing serivce.</param>
        /// <param name="e">True if the service has become available, false if it has become unavailable.</param>
        private void ProcessingManager_AvailabilityChanged(object sender, EventArgs<bool> e)
        {
            // The update is posted to the UI thread and applied there later, asynchronously.
            this.dispatcherService.BeginInvoke(() =>
            {
                this.IsAvailable = e.Data;
            });
        }

        private void LoadTaskGroups()
        {
            // The constructor calls this directly on its own thread; the lock still keeps it from
            // interleaving with posted handlers.
            lock (this.processingsLock)
            {
                foreach (ITaskGroupInfo taskGroupInfo in this.processingManager.TaskGroups)
                {
                    this.AddTaskGroup(taskGroupInfo);
                }
            }
        }

        /// <summary>
        /// Called when a new group has been added to the processing servcie.
        /// </summary>
        /// <param name="sender">The processing serivce.</param>
        /// <param name="e">The new group.</param>
        private void ProcessingManager_TaskGroupAdded(object sender, EventArgs<ITaskGroupInfo> e)
        {
            // Posted to the UI thread; the lock serializes the collection change with the other
            // handlers and with UpdateCurrentProject.
            this.dispatcherService.BeginInvoke(() =>
            {
                lock (this.processingsLock)
                {
                    this.AddTaskGroup(e.Data);
                }
            });
        }

        /// <summary>
        /// Called when a group in the processing service was removed.
        /// </summary>
        /// <param name="sender">The processing service.</param>
        /// <param name="e">The removed group.</param>
        private void ProcessingManager_TaskGroupRemoved(object sender, EventArgs<ITaskGroupInfo> e)
        {
            this.dispatcherService.BeginInvoke(() =>
            {
                lock (this.processingsLock)
                {
                    // The group is cast to ProcessingTaskGroupInfo because RemoveTaskGroup takes
                    // that concrete type.
                    this.RemoveTaskGroup(e.Data as ProcessingTaskGroupInfo);
                }
            });
        }

        /// <summary>
        /// Called when a task has changes its state.
        /// </summary>
        /// <param name="sender">The processing service.</param>
        /// <param name="e">The task.</param>
        private void ProcessingManager_TaskChanged(object sender, EventArgs<ITaskInfo> e)
        {
            // Any task change simply re-reads the totals from the manager; the task in the event
            // is not used.
            this.dispatcherService.BeginInvoke(() =>
            {
                lock (this.processingsLock)
                {
                    this.UpdateTasks();
                }
            });
        }

        /// <summary>
        /// Called when the current project has changed.
        /// </summary>
        /// <param name="sender">The project manager.</param>
        /// <param name="e">The event args.</param>
        private void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            this.dispatcherService.BeginInvoke(() =>
            {
                // UpdateCurrentProject takes the lock itself, so none is taken here.
                this.UpdateCurrentProject();
            });
        }

        /// <summary>
        /// Called when a property of the current project changed.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void CurrentProjectProcessing_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the Progress property of the current entry is relayed; other property changes
            // are ignored.
            if (e.PropertyName == nameof(ProjectProcessingViewModel.Progress))
            {
                this.UpdateCurrentProgress();
            }
        }

        private void AddTaskGroup(ITaskGroupInfo taskGroupInfo)
        {
            // Groups are matched to entries by ProjectGuid, so several groups of one project share
            // a single entry.
            var projectProcessingVm = this.ProjectProcessingVms.FirstOrDefault(vm => vm.ProjectGuid == taskGroupInfo.ProjectGuid);
            if (projectProcessingVm == null)
            {
                projectProcessingVm = new ProjectProcessingViewModel(this.dispatcherService, taskGroupInfo.ProjectName, taskGroupInfo.ProjectGuid);
                // A new entry for the open project goes to the front and becomes current; entries
                // for other projects are appended. Existing entries are not reordered here.
                if (projectProcessingVm.ProjectGuid == projectService.CurrentProject?.Guid)
                {
                    this.ProjectProcessingVms.Insert(0, projectProcessingVm);
                    this.CurrentProjectProcessing = projectProcessingVm;
                }
                else
                {
                    this.ProjectProcessingVms.Add(projectProcessingVm);
                }
            }
            // The group is added whether the entry is new or existing, and the totals are
            // refreshed after every addition.
            projectProcessingVm.AddTileLayerProcessing(taskGroupInfo);
            this.UpdateTasks();
        }

        private void RemoveTaskGroup(ProcessingTaskGroupInfo processingTaskGroupInfo)
        {
            // An unknown project id leaves the collection untouched, but the totals are still
            // refreshed. This method never removes an entry from the collection, even when its
            // last group goes.
            var tileLayerProcessingVm = this.ProjectProcessingVms.FirstOrDefault(vm => vm.ProjectGuid == processingTaskGroupInfo.ProjectGuid);
            if (tileLayerProcessingVm != null)
            {
                tileLayerProcessingVm.RemoveTileLayerProcessing(processingTaskGroupInfo);
            }
            this.UpdateTasks();
        }

        private void UpdateCurrentProgress()
        {
            // Falls back to 0.0 when there is no current entry.
            this.CurrentProcessingProgress = this.currentProjectProcessing != null ? this.currentProjectProcessing.Progress : 0.0;
        }

        private void UpdateTasks()
        {
            this.TaskCount = this.processingManager.TaskCount;
            this.CompletedTaskCount = this.processingManager.AlreadyProcessedTaskCount;
            // For example, 3 of 12 tasks done gives 0.25; with no tasks the fraction is 0 instead
            // of a division by zero.
            this.TotalProcessingProgress = this.TaskCount == 0 ? 0.0 : (double)this.CompletedTaskCount / this.TaskCount;
        }

        private void UpdateCurrentProject()
        {
            // Takes the lock itself. The constructor calls it directly, and the project-changed
            // handler posts it to the UI thread.
            lock (this.processingsLock)
            {
                ProjectProcessingViewModel newCurrent = null;
                // With no project open there is no current entry, so CurrentProjectProcessing
                // becomes null and CurrentProcessingProgress drops to 0.
                if (this.projectService.CurrentProject != null)
                {
                    newCurrent = this.ProjectProcessingVms.FirstOrDefault(processingVm => processingVm.ProjectGuid == this.projectService.CurrentProject.Guid);
                }
                // When the current entry changes, it is moved to index 0 by removing and
                // reinserting it; for example, an entry at index 2 moves to the front and the
                // earlier ones shift down by one.
                if (newCurrent != this.CurrentProjectProcessing)
                {
                    this.CurrentProjectProcessing = newCurrent;
                    if (newCurrent != null)
                    {
                        this.ProjectProcessingVms.Remove(newCurrent);
                        this.ProjectProcessingVms.Insert(0, newCurrent);
                    }
                }
            }
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Setting the property to null, rather than the field, also detaches the
                // PropertyChanged handler from the last entry.
                this.CurrentProjectProcessing = null;
                this.processingManager.UseProcessingServiceChanged -= this.ProcessingManager_UseProcessingServiceChanged;
                this.processingManager.AvailabilityChanged -= this.ProcessingManager_AvailabilityChanged;
                this.processingManager.TaskGroupAdded -= this.ProcessingManager_TaskGroupAdded;
                this.processingManager.TaskGroupRemoved -= this.ProcessingManager_TaskGroupRemoved;
                this.processingManager.TaskProcessingChanged -= this.ProcessingManager_TaskChanged;

                // Removes the last subscription; after this, no manager or project event reaches
                // the instance.
                this.projectService.CurrentProjectChanged -= this.ProjectManager_CurrentProjectChanged;
            }
            base.OnDispose(disposing);
        }
        #endregion
    }
}
