using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Project Helper View Model
    /// </summary>
    public static class ProjectHelperViewModel
    {
        /// <summary>
        /// Created lazily and shared for the process lifetime, so every open-project dialog uses
        /// the same history list.
        /// </summary>
        private static ProjectHistoryViewModel projectHistoryViewModel;

        /// <summary>
        /// Project History ViewModel
        /// </summary>
        public static ProjectHistoryViewModel ProjectHistoryViewModel
        {
            get
            {
                if (projectHistoryViewModel == null)
                {
                    projectHistoryViewModel = ProjectHistoryViewModel.CreateProjectHistoryViewModel();
                }

                return projectHistoryViewModel;
            }
        }

        /// <summary>
        /// Open Project History
        /// </summary>
        public static void OpenProjectHistory()
        {
            // Each call builds a fresh dialog around the shared history view model.
            var vm = OpenProjectViewModel.CreateOpenProjectViewModel(ProjectHistoryViewModel);

            vm.ShowOpenProject();

        }

        /// <summary>
        /// Show Project Dialog for request
        /// </summary>
        public static void ShowProjectRequest()
        {
            var projectService = MapsServices.GetService<IProjectService>();

            var configService = MapsServices.GetService<IConfigurationService>();

            var perseusApp = MapsServices.GetService<IPerseusApplication>();

            // Nothing is shown when a project is already open.
            if (projectService.CurrentProject == null)
            {
                // With an empty history in the offline viewer there is nothing to pick from, so
                // the user goes straight to import.
                if (configService.GetSettings<IProjectHistory>().Projects.Count == 0
                    && perseusApp.PerseusApplicationInfo.IsOfflineViewer)
                {
                    Import();
                }
                else
                {
                    OpenProjectHistory();
                }
            }
        }

        /// <summary>
        /// Try to load the project from the given file system location.
        /// If the project is not found, import the project at the given location.
        /// </summary>
        /// <param name="projectFolderPath">Project folder path</param>
        public static void LoadOrImport(string projectFolderPath)
        {
            ImportProjectViewModel.CreateImportProjectViewModel().StartLoadOrImport(projectFolderPath);
        }

        /// <summary>
        /// Start import
        /// </summary>
        public static void Import()
        {
            ImportProjectViewModel.CreateImportProjectViewModel().StartImport();
        }
    }
}
