/*
 * Shared base for view models that create, open or import projects. Setting ProjectName runs a
 * chain of name validators and then path validators; the first one that fails records a message in
 * Errors, and the overall result drives ProjectCommandEnabled. The IDataErrorInfo indexer reports
 * only the ProjectName message. Helpers load a project on a worker thread and wait for the
 * service's finished event, start the offline viewer as a separate process, and turn load
 * exceptions into dialog messages. CloseView and SetClosed share the IsClosing flag, so CleanUp
 * runs only when a view closes without CloseView having started it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels.Interfaces;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Project Base View Model
    /// </summary>
    public class ProjectBaseViewModel : ViewModelBase, IDataErrorInfo, IClosing, IViewAware
    {
        /// <summary>
        /// Backing fields for the bindable properties; projectCommandEnabled is only recalculated
        /// when ProjectName is assigned, not when the folder changes.
        /// </summary>
        private string projectName;
        private string projectDescription;
        private string projectDataFolder;
        private bool projectCommandEnabled;

        /// <summary>
        /// Created on the first RegisterCloseableView call; while it is null no views are
        /// registered, and CloseView checks for that.
        /// </summary>
        private List<ICloseableView> viewList;

        /// <summary>
        /// Project Service
        /// </summary>
        protected IProjectService projectService
        {
            // Resolved from the service locator on every access, so the instance never holds its
            // own reference to the service.
            get { return MapsServices.GetService<IProjectService>(); }
        }

        /// <summary>
        /// Dialog Service
        /// </summary>
        protected Maps.Plugins.Interfaces.Services.DialogService.IDialogService dialogService
        {
            get { return MapsServices.GetService<Maps.Plugins.Interfaces.Services.DialogService.IDialogService>(); }
        }

        /// <summary>
        /// Config Service
        /// </summary>
        protected IConfigurationService configService
        {
            get { return MapsServices.GetService<IConfigurationService>(); }
        }

        /// <summary>
        /// Get Project Name Validators
        /// </summary>
        protected virtual List<Func<string, bool>> ProjectNameValidators
        {
            // A new list is built on each read and overrides may replace it. Order matters because
            // ValidateName stops at the first failure: an invalid-character name never reaches the
            // uniqueness check, so only one message is recorded.
            get { return new List<Func<string, bool>>() { CheckProjectCharacters, CheckProjectNameAvailable }; }
        }

        /// <summary>
        /// Get Project Path Validators
        /// </summary>
        protected virtual List<Func<string, string, bool>> ProjectPathValidators
        {
            get
            {
                // Checked in this order and stopped at the first failure. A name whose folder is
                // already taken therefore reports only the folder message, never the length or
                // normalization message.
                return new List<Func<string, string, bool>>()
                {
                    CheckProjectFolderDoesNotExist,
                    CheckProjectNameLength,
                    CheckFileNormalization
                };
            }
        }

        /// <summary>
        /// Projects
        /// </summary>
        protected ObservableCollection<ProjectInfo> Projects
        {
            // Read from the project history settings on each access; IsProjectNameAvailable
            // searches this collection.
            get { return configService.GetSettings<IProjectHistory>().Projects; }
        }

        /// <summary>
        /// Is Project opened, used for bindings
        /// </summary>
        public bool IsProjectOpened
        {
            // True whenever the project service currently has a project loaded.
            get { return projectService.CurrentProject != null; }
        }

        /// <summary>
        /// Project Data Filename
        /// </summary>
        protected string ProjectDataFilename
        {
            get { return configService.GetSettings<IProjectSettings>().ProjectDataFilename; }
        }

        /// <summary>
        /// Project name
        /// </summary>
        public string ProjectName
        {
            get { return projectName; }
            set
            {
                // The old message is removed first because validators only add on failure. After
                // this setter runs, Errors holds either nothing or the message of the first
                // failing check for the new value.
                RemoveError(nameof(ProjectName));

                // Stored before validating, so the property keeps what was typed even when it is
                // invalid.
                projectName = value;

                // validate project name
                ProjectCommandEnabled = ValidateProjectName(value, ProjectDataFolder);

                // Raised after ProjectCommandEnabled has been updated; WPF asks the IDataErrorInfo
                // indexer again on this notification and so picks up the new message.
                OnPropertyChanged(nameof(ProjectName));
            }
        }

        /// <summary>
        /// Project description
        /// </summary>
        public string ProjectDescription
        {
            get { return projectDescription; }
            set
            {
                // Unlike ProjectName, the description is not validated and notifies only on a real
                // change.
                if (projectDescription != value)
                {
                    projectDescription = value;
                    OnPropertyChanged(nameof(ProjectDescription));
                }
            }
        }

        /// <summary>
        /// Project data folder
        /// </summary>
        public string ProjectDataFolder
        {
            get { return projectDataFolder; }
            set
            {
                // Changing the folder does not re-run validation; the path validators use it on
                // the next ProjectName assignment.
                if (projectDataFolder != value)
                {
                    projectDataFolder = value;
                    OnPropertyChanged(nameof(ProjectDataFolder));
                }
            }
        }

        /// <summary>
        /// CRUD command enabled
        /// </summary>
        public bool ProjectCommandEnabled
        {
            get { return projectCommandEnabled; }
            // Only ProjectName's setter writes this, and it notifies even when the value is
            // unchanged.
            private set
            {
                projectCommandEnabled = value;

                OnPropertyChanged(nameof(ProjectCommandEnabled));
            }
        }

        /// <summary>
        /// Errors
        /// </summary>
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Default constructor
        /// </summary>
        public ProjectBaseViewModel()
        {
            Errors.Clear();

            // The default folder comes from the project service at construction and goes through
            // the setter, so bindings are notified.
            ProjectDataFolder = projectService.ProjectDataFolder;
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Clean up
        /// </summary>
        public virtual void CleanUp()
        {

        }

        /// <summary>
        /// Open project
        /// </summary>
        /// <param name="fileSystemLocation">Project location</param>
        protected async Task OpenProject(string fileSystemLocation)
        {
            // The load and the wait run on a thread-pool thread so the caller is not blocked; a
            // ProjectHandleException thrown inside reaches the awaiting caller through the task.
            await Task.Run((Action)delegate
            {
                // Links the finished event to the blocking wait below; the handler captures it
                // together with loadError.
                var resetEvent = new ManualResetEvent(false);
                ProjectHandleException loadError = null;

                // A failed load is kept here and thrown after the wait, on this thread.
                EventHandler<ProjectLoadInBackgroundFinishedEventArgs> onFinished = (o, e) =>
                {
                    if (e.Exception != null)
                    {
                        loadError = new ProjectHandleException(e.Exception);
                    }

                    // Set after loadError is recorded, so the waiting thread sees the error when
                    // it wakes.
                    resetEvent.Set();
                };

                try
                {
                    // Subscribed before the load starts, so a finished event raised right away is
                    // not missed.
                    projectService.ProjectLoadInBackgroundFinished += onFinished;
                    projectService.LoadProjectInBackground(fileSystemLocation);

                    // Assigning through the setter clears the ProjectName error and re-runs
                    // validation with an empty name on this worker thread while the load is
                    // running.
                    ProjectName = string.Empty;

                    // Blocks with no timeout; the task completes only once
                    // ProjectLoadInBackgroundFinished is raised.
                    resetEvent.WaitOne();
                    if (loadError != null)
                    {
                        // The wrapped exception is unwrapped again by HandleExceptionIfAny.
                        throw loadError;
                    }
                }
                finally
                {
                    // Unsubscribed in finally, on success or failure, so the handler neither fires
                    // for later loads nor keeps this instance reachable from the service.
                    projectService.ProjectLoadInBackgroundFinished -= onFinished;
                }
            });
        }

        /// <summary>
        /// Show new project
        /// </summary>
        protected void ShowNewProject()
        {
            // Registered views are closed and Closing is raised before the new-project request
            // goes out.
            CloseView();

            OnRequestShowNewProject();
        }

        /// <summary>
        /// Show import project
        /// </summary>
        protected void ShowImportProject()
        {
            CloseView();

            // The import is started through the static helper, which creates its own import view
            // model.
            ProjectHelperViewModel.Import();
        }

        /// <summary>
        /// Open project in offline
        /// </summary>
        /// <param name="fileSystemLocation">Project location</param>
        protected void OpenProjectInOffline(string fileSystemLocation)
        {
            // The entry assembly's path is used to start another instance of the same application.
            var entry = Assembly.GetEntryAssembly().Location;

            // Joins the project folder with the launch file name from settings, for example folder
            // C:\Projects\Alpha and launch name L give C:\Projects\Alpha\L.
            var projectFileName = Path.Combine(fileSystemLocation, configService.GetSettings<IProjectSettings>().ProjectLaunchFilename);

            // The path is quoted so a folder with spaces stays one argument, for example
            // -offlineviewer -dontaskforproject -project "C:\My Projects\Alpha\L".
            var commandLine = "-offlineviewer -dontaskforproject" + " -project " + "\"" + projectFileName + "\"";

            // Starts the process and returns at once; the new process is not awaited or tracked.
            Process.Start(entry, commandLine);
        }

        /// <summary>
        /// Add error
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <param name="error">Error</param>
        protected void AddError(string propertyName, string error)
        {
            // The indexer assignment overwrites any earlier message, so each property holds at
            // most one error.
            Errors[propertyName] = error;
        }

        /// <summary>
        /// Check Has Errors
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <returns>Has Errors</returns>
        protected bool HasError(string propertyName)
        {
            return Errors.ContainsKey(propertyName);
        }

        /// <summary>
        /// Remove Error
        /// </summary>
        /// <param name="propertyName">Property Name</param>
        protected void RemoveError(string propertyName)
        {
            // Removing a key that is not present is a no-op for Dictionary, so this is safe to
            // call before every validation.
            Errors.Remove(propertyName);
        }

        /// <summary>
        /// Handle any exception caught while performing a project action
        /// </summary>
        /// <param name="errorCaption">Error caption</param>
        /// <param name="exc">Exception</param>
        protected void HandleExceptionIfAny(string errorCaption, Exception exc)
        {
            // A null exception means the operation succeeded, so callers can pass a result's
            // exception straight through.
            if (exc == null)
            {
                return;
            }
            
            // The wrapper is unwrapped recursively and never logged itself; if it has no inner
            // exception, the recursive call returns without showing anything.
            if (exc is ProjectHandleException ghEx)
            {
                HandleExceptionIfAny(errorCaption, ghEx.InnerException);

                return;
            }

            // Every exception that reaches this point is logged before the user sees a message.
            Log.Error(errorCaption, exc);

            // Checks run in order and the first match wins; the interface test catches any
            // exception type that implements it.
            if (exc is IUnsupportedProjectException)
            {
                DialogService.ShowMessage(
                    errorCaption,
                    "This project was created in an old Maps version, which is no longer supported.\r\n" +
                    "The project cannot be loaded.");
            }
            else if (exc is SerializationException || exc is XmlException)
            {
                // Both deserialization and XML parse failures get the same
                // corrupted-or-unsupported message.
                DialogService.ShowMessage(
                    errorCaption,
                    "Project format is not supported or the project file is corrupted.\r\n" +
                    "The project cannot be loaded.");
            }
            else if (exc is IOException)
            {
                // Also matches IOException subclasses such as FileNotFoundException and
                // DirectoryNotFoundException.
                DialogService.ShowMessage(
                    errorCaption,
                    "The project file could not be read.\r\n" +
                    "Please check the project storage location. \r\n" +
                    "If the project is stored on a network location, please make sure the applicable network drive is available.");
            }
            else
            {
                // Any other exception type falls through to the generic unexpected-error dialog.
                DialogService.ShowUnexpectedError(errorCaption, exc);
            }
        }

        /// <summary>
        /// Check project name available
        /// </summary>
        /// <param name="givenProjectName">Given project name</param>
        /// <returns>Is project name available</returns>
        protected bool IsProjectNameAvailable(string givenProjectName)
        {
            // Compared case-insensitively with the invariant culture, and history entries with a
            // null DisplayName are skipped. Example: "alpha" is unavailable when "Alpha" is
            // already in the history.
            return !Projects.Any(pi => pi.DisplayName != null && pi.DisplayName.Equals(givenProjectName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Validate name and path
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="path">Path</param>
        /// <returns>Validation result</returns>
        public bool ValidateProjectName(string name, string path)
        {
            // The && short-circuits, so path validators run only after every name validator has
            // passed, and at most one message is recorded.
            return ValidateName(name) && ValidatePath(name, path);
        }

        /// <summary>
        /// Validate path
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="path">Path</param>
        /// <returns>Validation result</returns>
        protected bool ValidatePath(string name, string path)
        {
            // Returns false at the first validator that fails, leaving that validator's message in
            // Errors.
            foreach(var validator in ProjectPathValidators)
            {
                if (!validator(name, path))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Validate name
        /// </summary>
        /// <param name="name">Name</param>
        /// <returns>Validation result</returns>
        protected bool ValidateName(string name)
        {
            foreach (var validator in ProjectNameValidators)
            {
                if (!validator(name))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Check project characters
        /// </summary>
        /// <param name="givenProjectName">Project name</param>
        /// <returns>Validation result</returns>
        protected bool CheckProjectCharacters(string givenProjectName)
        {
            // FileNameHelper supplies the message text; "Project Name" is the label it is given.
            if (FileNameHelper.IsInvalid(givenProjectName, "Project Name", out string msg))
            {
                AddError(nameof(ProjectName), msg);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Check project name available
        /// </summary>
        /// <param name="givenProjectName">Project name</param>
        /// <returns>Validation result</returns>
        protected bool CheckProjectNameAvailable(string givenProjectName)
        {
            if (!IsProjectNameAvailable(givenProjectName))
            {
                AddError(nameof(ProjectName), "Project Name must be unique");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Check project name length
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="folder">Folder</param>
        /// <returns>Validation result</returns>
        protected bool CheckProjectNameLength(string name, string folder)
        {
            // The limit is decided by the project service; the message only displays its
            // MaxPathLength.
            if (!projectService.IsProjectPathLengthInLimit(name, folder))
            {
                AddError(nameof(ProjectName), string.Format("Project Name together with Project Path is longer than {0} characters", projectService.MaxPathLength));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Check file normalization
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="folder">Folder</param>
        /// <returns>Validation result</returns>
        protected bool CheckFileNormalization(string name, string folder)
        {
            // The message explaining the normalization problem comes from FileNameHelper.
            if (!FileNameHelper.IsNormalized(name, folder, out string msg))
            {
                AddError(nameof(ProjectName), msg);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Check Project Folder availability
        /// </summary>
        /// <param name="name">Project Name</param>
        /// <param name="folder">Project Folder</param>
        /// <returns>Validation result</returns>
        protected bool CheckProjectFolderDoesNotExist(string name, string folder)
        {
            // Availability is decided by the project service for this name and folder combination.
            if (!projectService.IsProjectDataFolderAvailable(name, folder))
            {
                AddError(nameof(ProjectName), "Project path is used by some other project");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Register closeable view aware
        /// </summary>
        /// <param name="viewAware">View Aware object</param>
        public void RegisterCloseableView(ICloseableView viewAware)
        {
            if (viewList == null)
            {
                viewList = new List<ICloseableView>();
            }

            // Duplicates are not checked, so a view registered twice is closed twice.
            viewList.Add(viewAware);
        }

        public event EventHandler Closing;
        /// <summary>
        /// Set by CloseView and reset by SetClosed.
        /// </summary>
        public bool IsClosing { get; private set; }

        /// <summary>
        /// Each registered view is closed, then the flag is set and Closing is raised. The list is
        /// not cleared, so a later call closes the same views again.
        /// </summary>
        protected virtual void CloseView()
        {
            if (viewList != null)
            {
                foreach (var v in viewList)
                {
                    v.CloseView();
                }
            }

            IsClosing = true;

            Closing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// When the view closes without CloseView having run first, IsClosing is false and CleanUp
        /// runs; after CloseView it is skipped. Either way the flag is reset for the next cycle.
        /// </summary>
        public void SetClosed()
        {
            if (!IsClosing)
            {
                CleanUp();
            }

            IsClosing = false;
        }

        /// <summary>
        /// No object-level error is ever reported, only per-property ones through the indexer.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// Only ProjectName can report an error; every other column returns an empty string, which
        /// WPF treats as valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (columnName == nameof(ProjectName) && HasError(nameof(ProjectName)))
                {
                    return Errors[nameof(ProjectName)];
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Exception type of project handling
        /// </summary>
        protected class ProjectHandleException : Exception
        {
            /// <summary>
            /// Carries a fixed message and keeps the real failure as InnerException, which
            /// HandleExceptionIfAny unwraps.
            /// </summary>
            public ProjectHandleException(Exception innerException)
                : base("Project operation failed", innerException)
            {
            }
        }
        

    }
}
