/*
 * Drives the project import and open workflow, from picking a project file to the background load
 * or import. Picking a file goes through BrowseImportProjectDataFolder, and opening a known folder
 * goes through StartLoadOrImport; both fill ProjectName and ProjectDescription from the folder
 * before ImportProject runs. ImportProject checks the lock file, VolumeScope 1 layers and version
 * limits, then resolves duplicates by GUID and offers a copy for older projects. It then hands off
 * to ProcessImport, which waits on the project service's background-finished event. The selected
 * folder is kept in the project settings as DefaultImportProjectFolder, so it persists between
 * runs. Every import attempt ends in FinishImportProject, which closes the view and shows the
 * project history if no project is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Delegate;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;
using Maps.Plugins.ViewModels.Interfaces.Commands;
using Maps.Plugins.Views.Delegate;
using Maps.Plugins.Views.Interfaces;
using Maps.Plugins.Views.Interfaces.Messages;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;


namespace Maps.UI.ViewModels
{
    public class ImportProjectViewModel : ProjectBaseViewModel
    {
        public static ImportProjectViewModel CreateImportProjectViewModel()
        {
            return new ImportProjectViewModel();
        }

        /// <summary>
        /// A new list is built on each read; each validator takes two strings and returns whether
        /// the path passes.
        /// </summary>
        protected override List<Func<string, string, bool>> ProjectPathValidators
        {
            get
            {
                return new List<Func<string, string, bool>>
                {
                    CheckProjectNameLength,
                    CheckFileNormalization
                };
            }
        }

        #region Constructors

        public ImportProjectViewModel()
             : base()
        {
            BrowseImportProjectDataFolderCommand = new MapsCommand((o) => BrowseImportProjectDataFolder(), "BrowseImportProjectDataFolderCommand", false);
            ImportProjectCommand = new MapsCommand((o) => ImportProject(), "ImportProjectCommand", false);
            CancelImportProjectCommand = new MapsCommand((o) => FinishImportProject(), "CancelImportProjectCommand", false);
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Opens a project folder directly, with no file dialog, and passes isInternalImport as
        /// true. A project already present at the same path then opens without the duplicate
        /// prompt. The user is asked to confirm only when a project is already open, and anything
        /// other than Yes aborts. Errors from reading the name or description are reported here,
        /// and the view is then closed through FinishImportProject.
        /// </summary>
        public void StartLoadOrImport(string projectFolderPath)
        {
            if (IsProjectOpened &&
                 DialogService.ShowMessage("Project open request",
                                           "Maps project is opening from : " + projectFolderPath + "\r\nThe current one will be closed. Do you want to continue?",
                                           MessageDialog.ButtonPreset.YesNo, MessageDialog.DialogIcon.Question) != MessageDialog.Result.Yes)
            {
                return;
            }

            ImportProjectFolder = projectFolderPath;
            try
            {
                ReadProjetName(projectFolderPath);
                ReadProjectDescription(projectFolderPath);
                ImportProject(true /* isInternalImport */);
            }
            catch (Exception ex)
            {
                HandleExceptionIfAny("Cannot open project", ex);
                FinishImportProject();
            }
        }

        /// <summary>
        /// Shows the import view only when the user picked a file and its name and description were
        /// read; otherwise the view is closed and the history may be shown.
        /// </summary>
        public void StartImport()
        {
            if (BrowseImportProjectDataFolder())
            {
                OnRequestShowImportProject(this);
            }
            else
            {
                FinishImportProject();
            }
        }

        public ICommand BrowseImportProjectDataFolderCommand { get; }
        public ICommand ImportProjectCommand { get; }
        public ICommand CancelImportProjectCommand { get; }

        /// <summary>
        /// Reads and writes the setting directly, so the last chosen folder is remembered between
        /// runs; change notification is raised only when the value actually differs.
        /// </summary>
        public string ImportProjectFolder
        {
            get
            {
                return configService.GetSettings<IProjectSettings>().DefaultImportProjectFolder;
            }
            set
            {
                if (configService.GetSettings<IProjectSettings>().DefaultImportProjectFolder != value)
                {
                    configService.GetSettings<IProjectSettings>().DefaultImportProjectFolder = value;
                    OnPropertyChanged(nameof(ImportProjectFolder));
                }
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Returns true only when the dialog was confirmed and both the name and the description
        /// were read without an exception. The dialog's starting folder is the project data folder
        /// when nothing is stored yet. If the stored folder holds the project data file, the dialog
        /// starts in its parent, so the user can pick a sibling project. Otherwise it starts in the
        /// stored folder itself.
        /// </summary>
        private bool BrowseImportProjectDataFolder()
        {
            string initialFolderPath = ImportProjectFolder;
            if (string.IsNullOrEmpty(initialFolderPath))
            {
                initialFolderPath = configService.GetSettings<IProjectSettings>().ProjectDataFolder;
            }
            else if (File.Exists(Path.Combine(ImportProjectFolder, ProjectDataFilename)))
            {
                initialFolderPath = Directory.GetParent(ImportProjectFolder).FullName;
            }

            Maps.Plugins.Interfaces.Services.DialogService.FilePromptResults promptResults = dialogService.PromptForOpenFile(
                                                                "Import Project",
                                                                initialFolderPath,
                                                                ProjectDataFilename, "Project files (*.xml)|*.xml",
                                                                "xml");

            if (promptResults.Result == MessageDialog.Result.OK)
            {
                try
                {
                    string fullFilePath = promptResults.SelectedFilename.Trim();
                    // The folder, not the file, is stored; later steps always combine it with
                    // ProjectDataFilename again.
                    ImportProjectFolder = Path.GetDirectoryName(fullFilePath);
                    ReadProjetName(ImportProjectFolder);
                    ReadProjectDescription(ImportProjectFolder);
                    return true;
                }
                catch (Exception ex)
                {
                    HandleExceptionIfAny("Failed to import project.", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// An empty or null folder clears the name instead of calling the project service.
        /// </summary>
        private void ReadProjetName(string projectFolderPath)
        {
            if (!string.IsNullOrEmpty(projectFolderPath))
            {
                ProjectName = projectService.ReadProjectName(projectFolderPath);
            }
            else
            {
                ProjectName = string.Empty;
            }
        }

        private void ReadProjectDescription(string projectFolderPath)
        {
            if (!string.IsNullOrEmpty(projectFolderPath))
            {
                string result = projectService.ReadProjectDescription(projectFolderPath);
                // A null description from the service is stored as an empty string.
                ProjectDescription = result ?? string.Empty;
            }
            else
            {
                ProjectDescription = string.Empty;
            }
        }

        /// <summary>
        /// This runs as async void from the command and from StartLoadOrImport, so every failure is
        /// caught here. The finally block runs FinishImportProject only after any awaited copy or
        /// import completes. Each early return still passes through that finally.
        /// </summary>
        private async void ImportProject(bool openByDefault = false)
        {
            try
            {
                string filePath = Path.Combine(ImportProjectFolder, ProjectDataFilename);
                // The lock file sits next to the project data file, named after it with ".lock"
                // appended.
                string lockFilePath = filePath + ".lock";
                if (File.Exists(lockFilePath))
                {
                    var msg = "Project selected is currently locked. Would you like to unlock this project?\n\n WARNING: This can cause issues if this project is currently open in another instance of Maps.";
                    Maps.Plugins.Services.Log.Info(msg);

                    if (dialogService.ShowMessage("Import canceled", msg,
                                                  MessageDialog.ButtonPreset.YesNoCancel,
                                                  MessageDialog.DialogIcon.Warning) == MessageDialog.Result.Yes)
                    {
                        File.Delete(lockFilePath);
                    }
                }

                // Checked again because the lock remains when the user answered No or Cancel, and
                // in that case the import stops.
                if (File.Exists(lockFilePath))
                {
                    return;
                }

                // check if project contains tile layers from VS1
                if (projectService.CheckIfContainsVS1TileLayers(ImportProjectFolder))
                {
                    var msg = "Import of project containing VolumeScope 1 data is currently not available.";
                    Maps.Plugins.Services.Log.Info(msg);
                    dialogService.ShowMessage("Import project cannot proceed.", msg, MessageDialog.ButtonPreset.OKOnly, MessageDialog.DialogIcon.Error);
                    return;
                }

                Version projectVersion = projectService.ReadProjectVersion(ImportProjectFolder);
                // A missing version is treated as unsupported, as is any version below
                // LastSupportedProjectVersion.
                if (projectVersion == null || projectVersion < PerseusProject.LastSupportedProjectVersion)
                {
                    Maps.Plugins.Services.Log.Warning("Attempt to load an unsupported project (version " + (projectVersion != null ? projectVersion.ToString() : "null") + ") from '" + filePath + "'");
                    dialogService.ShowMessage("Unsupported project", "This project was created in an old Maps version, which is no longer supported.\r\nThe project cannot be loaded.", MessageDialog.ButtonPreset.OKOnly, MessageDialog.DialogIcon.Question);
                    return;
                }

                Version latestVersion = projectService.ReadLatestVersionUsed(ImportProjectFolder);
                // The project's last-used version is compared on major and minor only, so a
                // project last saved by a newer patch of the same minor version is still accepted.
                if (latestVersion != null && IsNewerThanAppVersion(latestVersion))
                {
                    Maps.Plugins.Services.Log.Warning("Attempt to load an unsupported project (version " + (latestVersion != null ? latestVersion.ToString() : "null") + ") from '" + filePath + "'");
                    dialogService.ShowMessage("Unsupported project",
                                              string.Format("Maps version {0}.{1}, or newer, is needed to open this project.",
                                              latestVersion.Major, latestVersion.Minor),
                                              MessageDialog.ButtonPreset.OKOnly, MessageDialog.DialogIcon.Question);
                    return;
                }

                bool makeCopy = false;
                bool duplicateFound = false;
                // Only the first registered project with the same GUID is examined, because the
                // loop breaks after handling it.
                Guid projectGuid = projectService.ReadProjectGuid(ImportProjectFolder);

                foreach (ProjectInfo info in Projects)
                {
                    if (info.Guid == projectGuid)
                    {
                        duplicateFound = true;
                        bool samePathFound = string.Equals(ImportProjectFolder, info.FileSystemLocation,
                                                           System.StringComparison.InvariantCultureIgnoreCase);


                        // Opening a project from the path where it is already registered needs no
                        // question; it counts as a duplicate without copy and is later loaded
                        // rather than imported.
                        if (samePathFound && openByDefault)
                        {
                            break;
                        }

                        // LoadNormally and UpdateHistory leave makeCopy false, so the project is
                        // loaded in place. ImportAsNew and ImportCopy set makeCopy, which sends it
                        // through ImportProjectInBackground. None and DoNothing abandon the
                        // import.
                        DuplicateProjectSolution solution = PromptForDuplicateProjectSolution(samePathFound);
                        switch (solution)
                        {
                            case DuplicateProjectSolution.LoadNormally:
                                break;

                            case DuplicateProjectSolution.UpdateHistory:
                                break;

                            case DuplicateProjectSolution.ImportAsNew:
                                makeCopy = true;
                                break;

                            case DuplicateProjectSolution.ImportCopy:
                                makeCopy = true;
                                break;

                            case DuplicateProjectSolution.None:
                            case DuplicateProjectSolution.DoNothing:
                                return;
                        }

                        break;
                    }
                }

                Version projectSolftwareVersion = projectService.ReadLatestVersionUsed(ImportProjectFolder);
                // With no recorded version, the project is treated as matching the current
                // version, so the conversion prompt below is skipped.
                if (projectSolftwareVersion == null)
                    projectSolftwareVersion = configService.Version;
                // The import view is closed before the conversion question and the waiting dialog
                // are shown.
                CloseView();

                // Yes copies the project first and imports the copy; No imports the original in
                // place; any other answer, such as Cancel, aborts.
                if (projectSolftwareVersion < configService.Version)
                {
                    var msg = string.Format("The current version of this project is {0}.{1}.{2}", projectSolftwareVersion.Major, projectSolftwareVersion.Minor, Environment.NewLine) +
                        "Importing this project may make it incompatible with previous versions of Maps." + Environment.NewLine + Environment.NewLine +
                        "Do you want to import a copy of this project and keep the old one?";

                    MessageDialog.Result result = dialogService.ShowMessage(
                        "Project conversion",
                        msg,
                        MessageDialog.ButtonPreset.YesNoCancel,
                        MessageDialog.DialogIcon.Warning);

                    if (result == MessageDialog.Result.Yes)
                    {
                        using (DialogService.ShowWaitingDialog(
                               "Copying project",
                               "Project is being copied, this may take some minutes..."))
                        {
                            await CopyProject();
                        }
                    }
                    else if (result != MessageDialog.Result.No)
                    {
                        return;
                    }
                }

                await ProcessImport(duplicateFound, makeCopy, projectGuid);
            }
            catch (Exception ex)
            {
                HandleExceptionIfAny("Failed to import project.", ex);
            }
            finally
            {
                FinishImportProject();
            }
        }

        /// <summary>
        /// Uses the application service's version, whereas the conversion check above uses
        /// configService.Version. For example, a project at 5.3 against an application at 5.2
        /// returns true, while a project at 5.2.9 against 5.2.0 returns false.
        /// </summary>
        public bool IsNewerThanAppVersion(Version projectVersion)
        {
            Version appVersion = MapsServices.GetService<Plugins.Interfaces.Services.IApplicationService>().Version;

            return (projectVersion.Major > appVersion.Major) || (projectVersion.Major == appVersion.Major && projectVersion.Minor > appVersion.Minor);
        }

        /// <summary>
        /// Runs on a worker thread and then points ImportProjectFolder at the copy, so
        /// ProcessImport imports the copy. For example, folder "D:\Projects\Site" with version
        /// 4.2.1 is copied to "D:\Projects\Site_4.2".
        /// </summary>
        private async Task CopyProject()
        {
            await Task.Run(() =>
            {
                string newFilePath = ImportProjectFolder + "_" + configService.Version.ToString(2);
                projectService.CopyProjectToAnotherLocation(ImportProjectFolder, newFilePath);
                ImportProjectFolder = newFilePath;
            });
        }

        /// <summary>
        /// Blocks a worker thread until the project service reports that the background load or
        /// import has finished, then throws its failure if it failed.
        /// </summary>
        private async Task ProcessImport(bool duplicate, bool makeCopy, Guid projectGuid)
        {

            await Task.Run(() =>
            {
                // Signalled by the finished-event handler; the worker thread blocks on it until
                // the service reports completion.
                System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false);
                ProjectHandleException importError = null;

                EventHandler<ProjectLoadInBackgroundFinishedEventArgs> loadInBackgroundProcessFinished =
                new EventHandler<ProjectLoadInBackgroundFinishedEventArgs>((o, e) =>
                {

                    // A failure is kept and thrown after the wait, on this task's thread.
                    if (e.Exception != null)
                        importError = new ProjectHandleException(e.Exception);
                    else if (projectService?.CurrentProject != null)
                    {
                        // The service has written the project file and history entry already, so the project is saved again with its description.
                        projectService.CurrentProject.Description = ProjectDescription;
                        projectService.SaveProject();
                    }
                    resetEvent.Set();
                });

                try
                {
                    // The handler is attached before the background call starts, so a completion
                    // raised right away is not missed.
                    projectService.ProjectLoadInBackgroundFinished += loadInBackgroundProcessFinished;

                    // A duplicate the user chose to load goes through LoadProjectInBackground.
                    // Anything else is imported under the name given (a duplicate imported as new too),
                    // and only a duplicate gets a new GUID.
                    if (duplicate && !makeCopy)
                        projectService.LoadProjectInBackground(ImportProjectFolder);
                    else
                        projectService.ImportProjectInBackground(ProjectName, ImportProjectFolder, !duplicate || makeCopy, duplicate);

                    resetEvent.WaitOne();
                    // Thrown on the worker thread, the error propagates through the await into
                    // ImportProject's catch.
                    if (importError != null)
                        throw importError;
                }
                finally
                {
                    // Detached even when the import fails, so later loads do not run this handler
                    // with its stale description.
                    projectService.ProjectLoadInBackgroundFinished -= loadInBackgroundProcessFinished;
                }
            });
        }

        /// <summary>
        /// Shared by the cancel command and by the end of every import attempt, whether it
        /// succeeded, failed or was aborted.
        /// </summary>
        private void FinishImportProject()
        {
            CloseView();
            if (!IsProjectOpened)
            {
                ProjectHelperViewModel.OpenProjectHistory();
            }
        }
        #endregion

    }
}
