using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons;
using Maps.UsageTracking;


namespace Maps.UI.ViewModels
{
    /// <summary>
    /// View model for creating new Perseus projects
    /// </summary>
    public class NewProjectViewModel : ProjectBaseViewModel
    {
        private ISelectionServiceHandler selectionServiceHandler
        {
            // Services are looked up on every access, so each call sees whatever instance is
            // currently registered.
            get { return MapsServices.GetService<ISelectionServiceHandler>(); }
        }

        private IHolderManagerService holderManagerService
        {
            get { return MapsServices.GetService<IHolderManagerService>(); }
        }

        private IConfigurationService configurationService
        {
            get { return MapsServices.GetService<IConfigurationService>(); }
        }


        /// <summary>
        /// Factory method to create a NewProjectViewModel instance.
        /// </summary>
        /// <returns>New NewProjectViewModel instance.</returns>
        public static NewProjectViewModel CreateNewProjectViewModel()
        {
            return new NewProjectViewModel();
        }

        /// <summary>
        /// Non-public constructor allows us to enforce object creation through the static factory method.
        /// </summary>
        protected NewProjectViewModel()
        {
            this.BrowseNewProjectDataFolderCommand = new MapsCommand(_ => BrowseNewProjectDataFolder(), "BrowseNewProjectDataFolderCommand", false);
            this.NewProjectCommand = new MapsCommand(_ => NewProject(), "NewProjectCommand", false);
            this.CancelNewProjectCommand = new MapsCommand(_ => CancelNewProject(), "CancelNewProjectCommand", false);

            //Setup the Holders
            var microscopes = MapsServices.GetServices<IMicroscopeManager>();

            // A connected microscope wins; otherwise the first registered one is used. With none,
            // HolderTypeList and SelectedHolderType stay unset.
            IMicroscopeManager targetMicroscope = null; // use the connected microscope if possible, else find the first one

            foreach (var microscope in microscopes)
            {
                if (microscope.IsConnected)
                {
                    targetMicroscope = microscope;
                    break;
                }
            }

            if (targetMicroscope == null && microscopes.Any())
            {
                targetMicroscope = microscopes.First();
            }

            if (targetMicroscope != null)
            {
                IHolderManager holderManager = this.holderManagerService.GetHolderManager();
                var holders = new List<HolderDefinition>(holderManager.GetHoldersAvailableToPlugin(targetMicroscope.PluginGuid).Values);
                this.HolderTypeList = holders;

                //Set up the default settings
                var projectSettings = configurationService.GetSettings<IProjectSettings>();
                // If no holder matches the configured default GUID, SelectedHolderType becomes
                // null and HolderDefinition is cleared too.
                SelectedHolderType = holders.FirstOrDefault(h => h.Guid == projectSettings.DefaultHolderTypeGuid);
            }
        }

        public IMapsCommand BrowseNewProjectDataFolderCommand { get; private set; }

        public IMapsCommand NewProjectCommand { get; private set; }

        public IMapsCommand CancelNewProjectCommand { get; private set; }

        /// <summary>
        /// Virtual for unit testing
        /// </summary>
        protected virtual void NewProject()
        {
            CreateNewProject();
            // FinishNewProject runs even when CreateNewProject failed and returned early;
            // IsProjectOpened then decides whether history reopens.
            FinishNewProject();
        }

        /// <summary>
        /// Virtual for unit testing.
        /// </summary>
        public virtual void CancelNewProject()
        {
            FinishNewProject();
        }

        /// <summary>
        /// Base method for creating a new project.
        /// </summary>
        protected void CreateNewProject()
        {
            try
            {
                //remove trailing periods and spaces plus future proof to support more than periods and spaces
                ProjectName = ProjectName.TrimEnd('.', ' ');
                projectService.NewProject(ProjectName, ProjectDescription, ProjectDataFolder, this.SelectedHolderType.Guid, true, true);
            }
            catch (Exception ex)
            {
                // On failure the entered name, description and folder are kept so the user can
                // retry.
                HandleExceptionIfAny("Error creating new project", ex);
                return;
            }

            foreach (LayerGroup layer in projectService.CurrentProject.LayerGroups)
            {
                // Only the first viewable layer group is selected; if none is viewable, nothing is
                // selected.
                if (layer.Permissions.HasFlag(LayerPermission.Viewable))
                {
                    this.selectionServiceHandler.Select(layer, false);
                    break;
                }
            }

            //Reset these since this viewmodel remains the same for the session
            ProjectName = string.Empty;
            // The same view model is reused for the whole session, so the fields are cleared for
            // the next new project.
            ProjectDescription = string.Empty;
            // The next project starts in the folder the project service now reports.
            ProjectDataFolder = projectService.ProjectDataFolder;

            IRevulyticsService revulyticsService = MapsServices.GetService<IRevulyticsService>();
            // Sync an Event with the Revulytics server [ String category, String action, String label, int value, String customData ]
            if (revulyticsService != null)
            {
                // Tracking is skipped when the usage service is not registered.
                System.Console.WriteLine("TrackEvent - Create: " + revulyticsService.revulyticsSDK.TrackEvent("Project", "Create", "").ToString());
            }
        }

        private void FinishNewProject()
        {
            // IMPORTANT NOTE: Order here very important!
            CloseView();

            // A successful create leaves a project open, so history is shown only when nothing is
            // open.
            if (!IsProjectOpened)
            {
                // Open Project History if this is being called from CancelNewProject - do not re-open if new project was actually created
                ProjectHelperViewModel.OpenProjectHistory();
            }
        }

        private void BrowseNewProjectDataFolder()
        {
            var result = DialogService.PromptForDirectory(ProjectDataFolder, "New Project Folder", true, Environment.SpecialFolder.MyComputer);
            // The folder is changed only on Ok; a cancelled prompt keeps the previous path.
            if (result.Result == Result.Ok)
            {
                ProjectDataFolder = result.SelectedPath;
            }
        }

        /// <summary>
        /// A list of holder types available to choose from.
        /// </summary>
        public IEnumerable<HolderDefinition> HolderTypeList
        {
            get; private set;
        }

        /// <summary>
        /// Makes sure the holder detail control is updated when the user selects a different holder in the holder selector.
        /// </summary>
        public HolderDefinition SelectedHolderType
        {
            get { return selectedHolderType; }
            set
            {
                selectedHolderType = value;
                this.OnPropertyChanged(nameof(SelectedHolderType));
                //Setting the value in this manner forces the control' reload.
                this.HolderDefinition = selectedHolderType != null ? new HolderDefinitionViewModel(selectedHolderType) : null;
            }
        }
        private HolderDefinition selectedHolderType;

        /// <summary>
        /// ViewModel for the SelectedHolder
        /// </summary>
        public HolderDefinitionViewModel HolderDefinition
        {
            get { return holderDefinition; }
            private set
            {
                // Reference comparison, so the event is raised whenever a new view model instance
                // is assigned.
                if (holderDefinition != value)
                {
                    holderDefinition = value;
                    this.OnPropertyChanged(nameof(HolderDefinition));
                }
            }
        }
        private HolderDefinitionViewModel holderDefinition;

        /// <summary>
        /// Determines if the holder details section in the GUI view should be visible.
        /// It only hides if there is only a single holder and that holder is empty.
        /// </summary>
        public bool IsHolderDetailVisible
        {
            // Hidden only when the list has exactly one holder and it is empty. This throws if
            // HolderTypeList was never set, which happens when no microscope is found.
            get { return this.HolderTypeList.Count() != 1 || !this.HolderTypeList.First().IsEmpty; }
        }

    }
}
