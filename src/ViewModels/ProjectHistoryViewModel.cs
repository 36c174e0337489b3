/*
 * Keeps the list of project entry view models shown in the project history, built from the project
 * history settings. Changes to the history collection are debounced by a 100 ms single-shot timer
 * and then rebuilt on the dispatcher. A rebuild reuses entries by Guid, starts background state
 * updates and may put a create-button placeholder first. Search text filters the default
 * collection view by whitespace-separated tokens, and the local selection is mirrored into the
 * project manager service's SelectedProjects. Delete and click actions are passed on as events,
 * and disposal removes every subscription and disposes the entries.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Data.Projects.Adapters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Data;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Project history view model
    /// </summary>
    public class ProjectHistoryViewModel : ViewModelBase, IProjectHistoryViewModel, IDisposable
    {
        /// <summary>
        /// A single-shot timer that is restarted on each history change, so a burst of changes
        /// causes one rebuild after the last change.
        /// </summary>
        private readonly Timer debounceTimer;

        private bool isListViewMode;
        private bool canDeleteProject;
        private bool canGoToProject;
        private string searchProjectText;
        private ObservableCollection<IProjectInfoViewModel> projectInfoViewModels;
        /// <summary>
        /// The default view of the current ProjectInfoViewModels collection; it is replaced
        /// whenever that collection is replaced.
        /// </summary>
        private ICollectionView projectInfoView;
        private IProjectInfoViewModel selectedProject;

        /// <summary>
        /// These services are resolved from the service locator on every access.
        /// </summary>
        private ILicenseService licenseService =>
            MapsServices.GetService<ILicenseService>();

        private IProjectManagerService projectManagerService =>
            MapsServices.GetService<IProjectManagerService>();

        private IConfigurationService configService =>
            MapsServices.GetService<IConfigurationService>();

        private IDispatcherService dispatcherService =>
            MapsServices.GetService<IDispatcherService>();

        /// <summary>
        /// On Project Delete event
        /// </summary>
        public event EventHandler<EventArgs<ProjectInfo>> OnProjectDelete;

        /// <summary>
        /// On Project Click event
        /// </summary>
        public event EventHandler OnProjectClick;

        /// <summary>
        /// Create new instance of project history view model
        /// </summary>
        /// <returns>New instance of project history view model</returns>
        public static ProjectHistoryViewModel CreateProjectHistoryViewModel()
        {
            return new ProjectHistoryViewModel();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the lock is ready for the
        /// constructor's own UpdateProjectsList call.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// Private constructor to use Factory method
        /// </summary>
        private ProjectHistoryViewModel()
        {
            IsListViewMode = false;

            // If no license service is registered, the null-conditional yields false and no create
            // placeholder is added.
            ShowNewProjectVisible = licenseService?.CanCreateProjects ?? false;
            // Assigned through the setter, so the filtered view exists before the first rebuild.
            ProjectInfoViewModels = new ObservableCollection<IProjectInfoViewModel>();
            SelectedProjects = new ObservableCollection<IProjectInfoViewModel>();
            // Subscribed before UpdateProjectsList, which clears SelectedProjects, so the
            // service's selection is reset as well.
            SelectedProjects.CollectionChanged += SelectedProjects_CollectionChanged;

            // The shared settings collection holds this handler, and so keeps this instance alive,
            // until OnDispose removes it.
            configService.GetSettings<IProjectHistory>().Projects.CollectionChanged += Projects_CollectionChanged;

            // The command parameter must be a bool; the cast throws for any other type.
            SwitchViewModeCommand = new MapsCommand((param) => IsListViewMode = (bool)param, nameof(SwitchViewModeCommand), false);
            ProjectsClickedCommand = new MapsCommand((_) => ProjectsClicked(), nameof(ProjectsClickedCommand), false);

            // Interval of 100 ms; with AutoReset off, it fires once per Start.
            debounceTimer = new Timer(100);
            debounceTimer.AutoReset = false;
            debounceTimer.Elapsed += DebounceTimer_Elapsed;
            
            // The first fill runs synchronously in the constructor.
            UpdateProjectsList();
        }

        /// <summary>
        /// Is list view mode
        /// </summary>
        public bool IsListViewMode
        {
            get { return isListViewMode; }
            set
            {
                if (isListViewMode != value)
                {
                    isListViewMode = value;
                    OnPropertyChanged(nameof(IsListViewMode));
                }
            }
        }

        /// <summary>
        /// Show New Project Visibility
        /// </summary>
        public bool ShowNewProjectVisible { get; private set; }

        /// <summary>
        /// Can Delete Project from UI
        /// </summary>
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

        /// <summary>
        /// Can Open Project
        /// </summary>
        public bool CanGoToProject
        {
            get => canGoToProject;
            set
            {
                // Notifies on every assignment, even an unchanged one.
                canGoToProject = value;
                OnPropertyChanged(nameof(CanGoToProject));
            }
        }

        /// <summary>
        /// Search project
        /// </summary>
        public string SearchProjectText
        {
            get => searchProjectText;
            set
            {
                if (searchProjectText != value)
                {
                    searchProjectText = value;
                    OnPropertyChanged(nameof(SearchProjectText));
                    // Refresh runs FilterProjectInfos again over every item with the new text.
                    ProjectInfoView?.Refresh();
                }
            }
        }

        /// <summary>
        /// Project info view models
        /// </summary>
        public ObservableCollection<IProjectInfoViewModel> ProjectInfoViewModels
        {
            get => projectInfoViewModels;
            set
            {
                if (projectInfoViewModels != value)
                {
                    projectInfoViewModels = value;
                    OnPropertyChanged(nameof(ProjectInfoViewModels));
                    // Each rebuild assigns a new collection, so its default view is fetched and
                    // the filter attached again here; without this the new list would show
                    // unfiltered.
                    ProjectInfoView = CollectionViewSource.GetDefaultView(ProjectInfoViewModels);
                    ProjectInfoView.Filter = FilterProjectInfos;
                }
            }
        }

        /// <summary>
        /// Filter Projects
        /// </summary>
        public ICollectionView ProjectInfoView
        {
            get => projectInfoView;
            private set
            {
                if (projectInfoView != value)
                {
                    projectInfoView = value;
                    OnPropertyChanged(nameof(ProjectInfoView));
                }
            }
        }

        /// <summary>
        /// Selected projects
        /// </summary>
        public ObservableCollection<IProjectInfoViewModel> SelectedProjects { get; set; }

        /// <summary>
        /// Selected project
        /// </summary>
        public IProjectInfoViewModel SelectedProject
        {
            get => selectedProject;
            set
            {
                if (selectedProject != value)
                {
                    selectedProject = value;
                    // The lists select one project at a time, which is then the selection.
                    SelectedProjects.Clear();
                    if (value != null)
                    {
                        SelectedProjects.Add(value);
                    }
                    OnPropertyChanged(nameof(SelectedProject));
                }
            }
        }

        /// <summary>
        /// Switch View Model Command
        /// </summary>
        public IMapsCommand SwitchViewModeCommand { get; private set; }

        /// <summary>
        /// Project Click Command
        /// </summary>
        public IMapsCommand ProjectsClickedCommand { get; private set; }

        /// <summary>
        /// Projects Click command
        /// </summary>
        private void ProjectsClicked()
        {
            // Only raises the event; the listener decides what a click does.
            OnProjectClick?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Project delete command
        /// </summary>
        /// <param name="selectedProject"></param>
        private void ProjectDelete(IProjectInfoViewModel selectedProject)
        {
            // Passes the entry's ProjectInfo to the delete listener; nothing is removed here.
            OnProjectDelete?.Invoke(this, new EventArgs<ProjectInfo>(selectedProject.Data));
        }

        /// <summary>
        /// Projects collection changed
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event args</param>
        private void Projects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Raised from whatever thread changed the history, so the rebuild is deferred through
            // the debounce timer.
            UpdateProjectsListDebounced();
        }

        /// <summary>
        /// Update projects list 
        /// </summary>
        public void UpdateProjectsList()
        {
            lock (lockObject) // Concurrent adds will break this
            {
                // Clear raises a Reset, which also clears the project manager service's selection.
                SelectedProjects.Clear();

                // ToArray takes a snapshot, so the loop is not affected by concurrent changes to
                // the settings collection.
                var projects = configService.GetSettings<IProjectHistory>().Projects.ToArray();
                var vms = new List<IProjectInfoViewModel>();
                foreach (var projectInfo in projects)
                {
                    // Existing view models are reused by Guid so their state and DeleteProject
                    // subscriptions survive, with the entry's current data; history order is kept.
                    var vm = ProjectInfoViewModels.FirstOrDefault(piv => piv.Data.Guid == projectInfo.Guid);
                    if (vm == null)
                    {
                        vm = new ProjectInfoViewModel(projectInfo);
                        vm.DeleteProject += ProjectInfoViewModel_DeleteProject;
                    }
                    // A reused entry is given the current ProjectInfo from history.
                    vm.Data = projectInfo;
                    vms.Add(vm);
                }

                // Assigned through the setter, which creates a new default view with the filter;
                // the current SearchProjectText still applies.
                ProjectInfoViewModels = new ObservableCollection<IProjectInfoViewModel>(vms);

                // Runs in the background without being awaited, so the list is shown before entry
                // states are updated.
                UpdateProjectInfosOnThread();

                if (ShowNewProjectVisible)
                {
                    // A fresh placeholder marked by DisplayName "createbutton" is put first on
                    // every rebuild; it is not subscribed to DeleteProject.
                    ProjectInfoViewModels.Insert(0, new ProjectInfoViewModel(new ProjectInfo()
                    {
                        DisplayName = "createbutton"
                    }));
                }
            }
        }

        private void ProjectInfoViewModel_DeleteProject(object sender, EventArgs e)
        {
            ProjectDelete(sender as ProjectInfoViewModel);
        }

        private void UpdateProjectInfosOnThread()
        {
            // Fire and forget; exceptions thrown by UpdateState stay on the task and are not
            // observed here.
            Task.Run(() => { UpdateProjectInfos(); });
        }

        /// <summary>
        /// Update project infos
        /// </summary>
        public void UpdateProjectInfos()
        {
            // Iterates a copy, so changes to the collection while UpdateState runs do not break
            // the loop.
            foreach (var piv in new List<IProjectInfoViewModel>(ProjectInfoViewModels))
            {
                piv.UpdateState();
            }
        }

        private void UpdateProjectsListDebounced()
        {
            // Stop then Start restarts the interval. Example: changes at 0, 50 and 120 ms give a
            // single rebuild at about 220 ms.
            debounceTimer.Stop();
            debounceTimer.Start();
        }

        private void DebounceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread; the rebuild is sent to the dispatcher because
            // it replaces collections bound to the UI.
            dispatcherService.BeginInvoke(new Action(() => { UpdateProjectsList(); }));
        }

        /// <summary>
        /// Selected project collection changed
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event args</param>
        private void SelectedProjects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // A move does not change which projects are selected.
                case NotifyCollectionChangedAction.Move:
                    break;

                case NotifyCollectionChangedAction.Reset:
                    // A Reset clears the whole service selection, including entries that were not
                    // added from here.
                    projectManagerService.SelectedProjects.Clear();
                    break;

                default:
                    if (e.NewItems != null)
                    {
                        // Each new item is cast to ProjectInfoViewModel and wrapped in a new
                        // adapter over its data.
                        foreach (ProjectInfoViewModel infoVM in e.NewItems)
                        {
                            projectManagerService.SelectedProjects.Add(new ProjectInfoAdapter(infoVM.Data));
                        }
                    }

                    if (e.OldItems != null)
                    {
                        foreach (ProjectInfoViewModel infoVM in e.OldItems)
                        {
                            // Matched by Guid, because each adapter is a new object and cannot be
                            // found by reference.
                            var info = projectManagerService.SelectedProjects.FirstOrDefault(i => i.Guid == infoVM.Data.Guid);
                            if (info != null)
                            {
                                projectManagerService.SelectedProjects.Remove(info);
                            }
                        }
                    }
                    break;
            }
        }

        private bool FilterProjectInfos(object item)
        {
            // An empty search shows every entry, including the placeholder.
            if (string.IsNullOrEmpty(SearchProjectText))
            {
                return true;
            }

            var piVM = (ProjectInfoViewModel)item;
            // Splitting on an empty separator array splits on whitespace. Example: "road  2020"
            // gives ["road","2020"], and an entry named "Road Map" with description "Survey 2020"
            // passes because each token is found in the name or the description.
            var searchTokens = SearchProjectText.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            var result = true;

            foreach (var searchToken in searchTokens)
            {
                var found = MatchString(piVM.Data.DisplayName, searchToken);

                if (!found && !string.IsNullOrEmpty(piVM.Data.Description))
                {
                    found = MatchString(piVM.Data.Description, searchToken);
                }

                // Every token must be found; the first token that is missing rejects the item.
                if (!found)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        private bool MatchString(string findIn, string toFind)
        {
            // Case-insensitive ordinal substring search; a null string matches nothing.
            return findIn != null && findIn.IndexOf(toFind, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        protected override void OnDispose(bool disposing)
        {
            // Handlers are removed so the shared settings collection and the timer stop referring
            // to this instance. Each entry is then disposed, and the timer last.
            if (disposing)
            {
                SelectedProjects.CollectionChanged -= SelectedProjects_CollectionChanged;
                configService.GetSettings<IProjectHistory>().Projects.CollectionChanged -= Projects_CollectionChanged;
                debounceTimer.Elapsed -= DebounceTimer_Elapsed;

                foreach (var vm in ProjectInfoViewModels)
                {
                    vm.DeleteProject -= ProjectInfoViewModel_DeleteProject;
                    vm.Dispose();
                }

                debounceTimer.Dispose();
            }

            base.OnDispose(disposing);
        }
    }
}
