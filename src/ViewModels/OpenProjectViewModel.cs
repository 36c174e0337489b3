/*
 * Drives the open-project dialog by wrapping a project history view model and turning its
 * selection and the job-queue busy state into enabled flags for commands that open, open offline,
 * delete or unlist projects. The factory builds the instance and then calls Initialize. Initialize
 * subscribes to history and job-queue events, loads the project list and starts a two-second timer
 * that refreshes project infos. Selection, list and busy-state changes all lead to UpdateCommands,
 * which recomputes the flags and raises CanExecuteChanged. CleanUp and OnDispose both detach those
 * handlers and stop and dispose the timer.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Timers;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using Maps.UI.ViewModels.Messages;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.UI.ViewModels
{
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
    using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons;
    using Maps.UsageTracking;

    /// <summary>
    /// View model for selecting projects to load
    /// </summary>
    public class OpenProjectViewModel : ProjectBaseViewModel
    {
        /// <summary>
        /// Drives the periodic project-info refresh. The Elapsed handler stops it and starts it
        /// again, so refreshes run one at a time with about two seconds between the end of one and
        /// the start of the next. System.Timers.Timer raises Elapsed on a thread-pool thread, not
        /// the UI thread.
        /// </summary>
        private readonly Timer projectInfoUpdateTimer;
        private bool showNewProjectEnabled;
        private bool showImportProjectEnabled;
        private bool showImportProjectVisible;
        private bool openProjectOfflineEnabled;
        private bool openProjectEnabled;
        private bool canDeleteProject;
        private bool canGoToProject;

        /// <summary>
        /// Shared source of the project list and selection. Every flag and action in this class
        /// reads from it, and the handlers subscribed in Initialize are attached to its events and
        /// collections.
        /// </summary>
        public IProjectHistoryViewModel ProjectHistoryViewModel { get; private set; }

        /// <summary>
        /// Each of these service properties asks MapsServices again on every access rather than
        /// caching the result.
        /// </summary>
        private ILicenseService licenseService
        {
            get { return MapsServices.GetService<ILicenseService>(); }
        }

        private IJobQueueIsBusyService jobQueueIsBusyService
        {
            get { return MapsServices.GetService<IJobQueueIsBusyService>(); }
        }

        private IEventAggregator eventAggregator
        {
            get { return MapsServices.GetService<IEventAggregator>(); }
        }

        /// <summary>
        /// Factory method to create OpenProjectViewModel instances
        /// </summary>
        /// <param name="projectHistoryViewModel">Project History View Model.</param>
        /// <returns>OpenProjectViewModel instance.</returns>
        public static OpenProjectViewModel CreateOpenProjectViewModel(IProjectHistoryViewModel projectHistoryViewModel)
        {
            var instance = new OpenProjectViewModel(projectHistoryViewModel);
            // Initialize must run after construction: it computes the first command flags, hooks
            // the history and job-queue events, loads the project list and starts the timer. A
            // directly constructed instance has none of that until Initialize is called.
            instance.Initialize();
            return instance;
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="projectHistoryViewModel">Project History View Model.</param>
        public OpenProjectViewModel(IProjectHistoryViewModel projectHistoryViewModel)
        {
            ProjectHistoryViewModel = projectHistoryViewModel;

            WindowCaption = "ProjectHistory.Title";
            SelectionModeOnly = false;

            // A missing license service counts as no right to create projects, so the new-project
            // entry stays hidden. The value is set once here and never raises a change.
            ShowNewProjectVisible = licenseService?.CanCreateProjects ?? false;

            // The can-execute delegate reads OpenProjectEnabled, so a change there reaches bound
            // controls only once UpdateCommands raises CanExecuteChanged. The same holds for the
            // delete and offline commands.
            OpenProjectCommand = new MapsCommand(_ => OpenSelectedProject(),
                                                       () => OpenProjectEnabled,
                                                       "OpenProjectCommand", false);

            DeleteProjectCommand = new MapsCommand(_ => DeleteSelectedProjects(),
                                                       () => CanDeleteProject,
                                                       "DeleteProjectCommand", false);

            NewProjectCommand = new MapsCommand(_ => NewProject(), "NewProjectCommand", false);

            ShowImportProjectCommand = new MapsCommand(_ => ShowImportProject(), "ShowImportProjectCommand", false);

            RefreshProjectInfo = new MapsCommand(
                _ =>
                {
                    ProjectHistoryViewModel.UpdateProjectsList();
                }, "RefreshProjectInfo", false);

            CancelCommand = new MapsCommand(_ => Cancel(), "CancelCommand", false);

            OpenProjectOfflineCommand = new MapsCommand(_ => OpenSelectedProjectInOffline(),
                                                        () => OpenProjectOfflineEnabled,
                                                        "OpenProjectOfflineCommand", false);

            // The interval is 2000 ms, and only Initialize starts the timer.
            projectInfoUpdateTimer = new Timer(2000);
            projectInfoUpdateTimer.Elapsed += ProjectInfoUpdateTimer_Elapsed;
        }

        /// <summary>
        /// Removes the same handlers and tears down the timer as CleanUp does, but only on the
        /// Dispose path. With disposing false it goes straight to the base.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                jobQueueIsBusyService.JobQueueIsBusyChanged -= UpdateCommands_StateChanged;
                ProjectHistoryViewModel.ProjectInfoViewModels.CollectionChanged -= Projects_CollectionChanged;
                ProjectHistoryViewModel.SelectedProjects.CollectionChanged -= Projects_CollectionChanged;
                ProjectHistoryViewModel.OnProjectClick -= ProjectHistoryViewModel_OnProjectClick;
                ProjectHistoryViewModel.OnProjectDelete -= ProjectHistoryViewModel_OnProjectDelete;

                projectInfoUpdateTimer.Stop();
                projectInfoUpdateTimer.Elapsed -= ProjectInfoUpdateTimer_Elapsed;
                projectInfoUpdateTimer.Dispose();
            }

            base.OnDispose(disposing);
        }

        public override void Initialize()
        {
            base.Initialize();

            // Flags are computed before any handler is attached, so they hold values even if no
            // event ever fires.
            UpdateCommands();
            jobQueueIsBusyService.JobQueueIsBusyChanged += UpdateCommands_StateChanged;
            ProjectHistoryViewModel.ProjectInfoViewModels.CollectionChanged += Projects_CollectionChanged;
            ProjectHistoryViewModel.SelectedProjects.CollectionChanged += Projects_CollectionChanged;
            ProjectHistoryViewModel.OnProjectClick += ProjectHistoryViewModel_OnProjectClick;
            ProjectHistoryViewModel.OnProjectDelete += ProjectHistoryViewModel_OnProjectDelete;

            // The list is loaded before the timer starts, so the first timed refresh updates infos
            // of an already filled list.
            ProjectHistoryViewModel.UpdateProjectsList();
            projectInfoUpdateTimer.Start();
        }

        public override void CleanUp()
        {
            base.CleanUp();

            jobQueueIsBusyService.JobQueueIsBusyChanged -= UpdateCommands_StateChanged;
            ProjectHistoryViewModel.ProjectInfoViewModels.CollectionChanged -= Projects_CollectionChanged;
            ProjectHistoryViewModel.SelectedProjects.CollectionChanged -= Projects_CollectionChanged;
            ProjectHistoryViewModel.OnProjectClick -= ProjectHistoryViewModel_OnProjectClick;
            ProjectHistoryViewModel.OnProjectDelete -= ProjectHistoryViewModel_OnProjectDelete;

            projectInfoUpdateTimer.Stop();
            projectInfoUpdateTimer.Elapsed -= ProjectInfoUpdateTimer_Elapsed;
            projectInfoUpdateTimer.Dispose();
        }

        /// <summary>
        /// Stopping first keeps a slow UpdateProjectInfos from overlapping the next tick. The timer
        /// is restarted only while IsDisposed is false, so a tick that lands after disposal ends
        /// the cycle.
        /// </summary>
        private void ProjectInfoUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            projectInfoUpdateTimer.Stop();
            this.ProjectHistoryViewModel.UpdateProjectInfos();
            if (!this.IsDisposed)
            {
                projectInfoUpdateTimer.Start();
            }
        }

        public void ShowOpenProject()
        {
            OnRequestShowOpenProject(this);
        }

        public string WindowCaption { get; protected set; }

        public bool SelectionModeOnly { get; protected set; }

        /// <summary>
        /// Recomputes every enabled flag from the current selection and the job-queue busy state.
        /// For example, with the queue idle and one found, unlocked project selected,
        /// OpenProjectEnabled is true. Select a second project and it turns false, even though
        /// SelectedProject is still set. Opening offline ignores the busy state but needs a project
        /// to be open already.
        /// </summary>
        protected virtual void UpdateCommands()
        {
            var selectedProject = ProjectHistoryViewModel.SelectedProject;
            var selectedProjects = ProjectHistoryViewModel.SelectedProjects;

            bool projectHasNoActiveJob = !jobQueueIsBusyService.JobQueueIsBusy;
            OpenProjectEnabled = projectHasNoActiveJob &&
                                 selectedProject != null &&
                                 selectedProjects.Count == 1 &&
                                 !selectedProject.IsLocked &&
                                 selectedProject.ProjectFound;

            // The chained assignment writes one value to both the history view model and this view
            // model. Unlike opening, going to a project ignores lock and busy state.
            CanGoToProject = ProjectHistoryViewModel.CanGoToProject = selectedProject != null &&
                                                                      selectedProjects.Count == 1 &&
                                                                      selectedProject.ProjectFound;

            // The Count check matters because All returns true on an empty selection. Any null
            // entry, or any entry that cannot be deleted, disables deletion for the whole
            // selection.
            bool canDeleteProject = ProjectHistoryViewModel.CanDeleteProject = selectedProjects.Count > 0 && selectedProjects.All(x => x != null && x.CanDeleteProject);
            CanDeleteProject = canDeleteProject;

            OpenProjectOfflineEnabled = (projectService.CurrentProject != null) &&
                                        selectedProject != null &&
                                        selectedProjects.Count == 1 &&
                                        !selectedProject.IsLocked &&
                                        selectedProject.ProjectFound;

            // The commands' can-execute delegates read the flags just set, and bound buttons only
            // re-query when told.
            OpenProjectCommand.RaiseCanExecuteChanged();
            DeleteProjectCommand.RaiseCanExecuteChanged();
            OpenProjectOfflineCommand.RaiseCanExecuteChanged();

            // New, import and import visibility depend only on whether the job queue is busy.
            ShowNewProjectEnabled = projectHasNoActiveJob;
            ShowImportProjectEnabled = projectHasNoActiveJob;
            ShowImportProjectVisible = projectHasNoActiveJob;
        }

        public bool ShowNewProjectEnabled
        {
            get { return showNewProjectEnabled; }
            set
            {
                // This setter and the other import and delete setters notify only on a real
                // change. OpenProjectOfflineEnabled, OpenProjectEnabled and CanGoToProject notify
                // on every assignment.
                if (showNewProjectEnabled != value)
                {
                    showNewProjectEnabled = value;
                    OnPropertyChanged(nameof(ShowNewProjectEnabled));
                }
            }
        }

        public bool ShowImportProjectEnabled
        {
            get { return showImportProjectEnabled; }
            set
            {
                if (showImportProjectEnabled != value)
                {
                    showImportProjectEnabled = value;
                    OnPropertyChanged(nameof(ShowImportProjectEnabled));
                }
            }
        }

        public bool ShowImportProjectVisible
        {
            get { return showImportProjectVisible; }
            set
            {
                if (showImportProjectVisible != value)
                {
                    showImportProjectVisible = value;
                    OnPropertyChanged(nameof(ShowImportProjectVisible));
                }
            }
        }

        public bool ShowNewProjectVisible { get; private set; }

        public bool OpenProjectOfflineEnabled
        {
            get { return openProjectOfflineEnabled; }
            private set
            {
                openProjectOfflineEnabled = value;
                OnPropertyChanged(nameof(OpenProjectOfflineEnabled));
            }
        }

        public bool OpenProjectEnabled
        {
            get { return openProjectEnabled; }
            private set
            {
                openProjectEnabled = value;
                OnPropertyChanged(nameof(OpenProjectEnabled));
            }
        }

        public bool CanDeleteProject
        {
            get { return canDeleteProject; }
            set
            {
                if (canDeleteProject != value)
                {
                    canDeleteProject = value;
                    OnPropertyChanged(nameof(CanDeleteProject));
                }
            }
        }

        public bool CanGoToProject
        {
            get { return canGoToProject; }
            protected set
            {
                canGoToProject = value;
                OnPropertyChanged(nameof(CanGoToProject));
            }
        }

        public IMapsCommand OpenProjectCommand { get; private set; }

        public IMapsCommand DeleteProjectCommand { get; private set; }

        public IMapsCommand NewProjectCommand { get; private set; }

        public IMapsCommand ShowImportProjectCommand { get; private set; }

        public IMapsCommand RefreshProjectInfo { get; private set; }

        public IMapsCommand CancelCommand { get; private set; }

        public IMapsCommand OpenProjectOfflineCommand { get; private set; }

        /// <summary>
        /// Virtual for unit tests.
        /// </summary>
        protected virtual void OpenSelectedProject()
        {
            // Passing true adds the busy-queue check with its warning dialog; the offline path
            // skips it.
            if (IsSelectedProjectLoadable(true))
            {
                var projectInfo = ProjectHistoryViewModel.SelectedProject.Data;
                OpenProject(projectInfo);
            }
        }

        /// <summary>
        /// Virtual for unit tests.
        /// </summary>
        protected virtual void NewProject()
        {
            ShowNewProject();
        }

        protected override void CloseView()
        {
            base.CloseView();
        }

        /// <summary>
        /// This is async void, so any failure must be caught here because nothing upstream can
        /// observe it. The view is closed before awaiting the load. If no project ended up opened,
        /// by exception or otherwise, the dialog is requested again with this instance.
        /// </summary>
        private async void OpenProject(ProjectInfo projectInfo)
        {
            try
            {
                CloseView();

                // IMPORTANT NOTE: order important to make sure things run so close needs to be done before open but after 
                //   making sure project will load or else we wind up closing project but not opening another one which causes problems
                await OpenProject(projectInfo.FileSystemLocation);
            }
            catch (Exception ex)
            {
                HandleExceptionIfAny("Error Opening Project", ex);
            }

            if (!IsProjectOpened)
            {
                OnRequestShowOpenProject(this);
            }
        }

        private void OpenSelectedProjectInOffline()
        {
            if (IsSelectedProjectLoadable(false))
            {
                var projectInfo = ProjectHistoryViewModel.SelectedProject.Data;
                OpenProjectInOffline(projectInfo.FileSystemLocation);
            }
        }

        private void DeleteSelectedProjects(params ProjectInfo[] entries)
        {
            // A delete from one entry passes that entry, else the selection is deleted. The
            // selection is copied first because it is cleared after the dialog.
            var projectInfoToDelete = entries.Length > 0 ? entries : ProjectHistoryViewModel.SelectedProjects
                .Select(pivm => pivm.Data)
                .ToArray();

            try
            {
                // A Yes/No/Cancel message box whose three custom buttons map onto its result.
                // Remove From List runs the No command and is the default, Delete From Disk runs
                // Yes, and Cancel runs Cancel.
                var dialogVm = DialogFactoryService.CreateSimpleMessageBoxDialog("Remove Project(s)",
                                                                                 "How would you like to remove the selected project(s)?",
                                                                                 ButtonPreset.YesNoCancel,
                                                                                 DialogIcon.Question);

                var removeButton = new ButtonViewModel(dialogVm.NoCommand)
                {
                    Text = "Remove From List",
                    IsDefault = true,
                    AutomationId = "MapsUIMapsUIIdentifiersRemoveProjectFromListButton"
                };
                var deleteButton = new ButtonViewModel(dialogVm.YesCommand)
                {
                    Text = "Delete From Disk",
                    IsDefault = false,
                    AutomationId = "MapsUIMapsUIIdentifiersRemoveProjectDeleteButton"
                };
                var cancelButton = new ButtonViewModel(dialogVm.CancelCommand)
                {
                    Text = "Cancel",
                    IsDefault = false,
                    AutomationId = "MapsUIMapsUIIdentifiersRemoveProjectCancelButton"
                };
                dialogVm.Buttons.Add(removeButton);
                dialogVm.Buttons.Add(deleteButton);
                dialogVm.Buttons.Add(cancelButton);

                // Result is read as soon as ShowCustomDialog returns. Any result other than Yes or
                // No, Cancel included, deletes nothing.
                DialogService.ShowCustomDialog(dialogVm);

                if (dialogVm.Result == Result.Yes)
                {
                    projectService.DeleteProjectsInBackground(projectInfoToDelete); // Yes is delete from file system
                }
                else if (dialogVm.Result == Result.No)
                {
                    foreach (var projectInfo in projectInfoToDelete)
                    {
                        projectService.DeleteFromProjectHistory(projectInfo.Guid); // No is remove from listing
                    }
                }

                // Result.Cancel is no-op
                if (dialogVm.Result != Result.Cancel)
                {
                    // Clearing the selection raises CollectionChanged, which reruns
                    // UpdateCommands. With nothing selected, opening and deleting become disabled.
                    ProjectHistoryViewModel.SelectedProjects.Clear();
                }
            }
            catch (Exception ex)
            {
                // On failure the selection is left as it was, and the error is both logged and
                // shown.
                var errorMessage = "Failed to delete project(s).";
                Log.Error(errorMessage, ex);
                dialogService.ShowUnexpectedError(errorMessage, ex, true);
            }
        }

        /// <summary>
        /// With no project open there is nothing to go back to, so cancelling asks the app to close
        /// instead.
        /// </summary>
        private void Cancel()
        {
            if (IsProjectOpened)
            {
                CloseView();
            }
            else
            {
                this.eventAggregator.PublishOnCurrentThread(new RequestCloseApp());
            }
        }

        /// <summary>
        /// Both this and Projects_CollectionChanged ignore their arguments and just recompute every
        /// flag.
        /// </summary>
        private void UpdateCommands_StateChanged(object sender, EventArgs e)
        {
            UpdateCommands();
        }

        private void Projects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCommands();
        }

        /// <summary>
        /// A click on a project opens it with the same checks as the open command.
        /// </summary>
        private void ProjectHistoryViewModel_OnProjectClick(object sender, EventArgs e)
        {
            OpenSelectedProject();
        }

        private void ProjectHistoryViewModel_OnProjectDelete(object sender, EventArgs<ProjectInfo> e)
        {
            DeleteSelectedProjects(e.Data);
        }

        /// <summary>
        /// Checks run in order and the first failure returns false. A busy queue (checked only when
        /// asked) and a missing selection each show a dialog, while a missing folder or a lock are
        /// only logged. True is returned only when every check passes.
        /// </summary>
        private bool IsSelectedProjectLoadable(bool checkJobRunning = false)
        {
            if (checkJobRunning && jobQueueIsBusyService.JobQueueIsBusy)
            {
                string message = "Cannot open project. There is a job running in the current project.";
                Log.Warning(message);
                dialogService.ShowMessage("Open Project", message, ButtonPreset.Ok, DialogIcon.Warning);
                return false;
            }

            var selectedProject = ProjectHistoryViewModel.SelectedProject;

            if (selectedProject == null)
            {
                Log.Error("Exception while loading project.");
                dialogService.ShowMessage("Open Project", "Cannot load project. No project selected.", ButtonPreset.Ok, DialogIcon.StopSign);
                return false;
            }

            if (!selectedProject.ProjectFound)
            {
                Log.Error("Cannot open project because associated folder " +
                             selectedProject.Data.FileSystemLocation +
                             " could not be found.");
                return false;
            }

            if (selectedProject.IsLocked)
            {
                Log.Warning("Cannot open a locked project.");
                return false;
            }

            return true;
        }
    }
}
