/*
 * Backs the application's main menu. It exposes commands for quitting, project handling,
 * screenshots, bug reports, settings and the trial license, plus enabled and visible flags that
 * the view binds to. UpdateState recomputes those flags together whenever a job director changes
 * state, the current project changes, the layout's ActualLayout changes or the attached viewer
 * reports an AlignmentMode change. Actions that leave the current project or close the app first
 * run guard dialogs, which can end a running workflow or cancel an image import. Quitting is also
 * refused while either job queue is busy. Screenshots remember the last file name, build numbered
 * follow-up names and are saved in a format chosen from the extension.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AutoUpdateService;
using Maps.Plugins.Interfaces.Services.BugreportService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.NotificationPopupService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using Maps.UI.ViewModels.Messages;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// This class is used to dispay the Main Menu of the Perseus UI.
    /// </summary>
    public class MainMenuViewModel : ViewModelBase
    {
        /// <summary>The Perseus Application that the UI is working with.</summary>
        private readonly IPerseusApplication application;

        /// <summary>The ProjectService that is used by Perseus to load projects</summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        /// <summary>
        /// Resolved once in the constructor, unlike projectService, AutoUpdateService and
        /// BugReportService, which look up the service again on every access.
        /// </summary>
        private readonly MainWindowViewModel mainWindowViewModel;
        private readonly ILayoutService layoutService;
        private readonly IEventAggregator eventAggregator;
        private readonly IWorkflowService workflowService;
        private readonly IDialogService dialogService;
        private readonly ILicenseService licensing;

        /// <summary>
        /// Backing fields for the flag properties below. Each is written only through its property,
        /// so a change notification is raised only when the value actually flips.
        /// </summary>
        private bool isHelpDeskVisible;
        private bool quitEnabled;
        private bool newProjectEnabled;
        private bool newProjectVisible;
        private bool openProjectHistoryEnabled;
        private bool importProjectEnabled;
        private bool projectPropertiesEnabled;
        private bool screenshotCommandEnabled;
        private bool saveProjectEnabled;
        private bool openProjectFolderEnabled;

        /// <summary>
        /// Looked up on every access, so the service container must already hold these services
        /// when a command first uses them.
        /// </summary>
        private IAutoUpdateService AutoUpdateService => MapsServices.GetService<IAutoUpdateService>();
        private IBugReportService BugReportService => MapsServices.GetService<IBugReportService>();

        /// <summary>
        /// Starts from whether licensing allows a trial and is cleared only after a successful
        /// activation. Nothing else sets it back to true.
        /// </summary>
        public bool IsActivateTrialLisenseVisible
        {
            get => Get<bool>();
            private set => Set(value);
        }

        /// <summary>
        /// Remembers the last screenshot path. It starts as a bare file name with no folder, so the
        /// first quick save resolves against the current project folder. CurrentProjectChanged
        /// moves it when the project changes.
        /// </summary>
        private string lastSaveFilename = "screenshot.tif";
        /// <summary>
        /// Used as the quick-save extension only when lastSaveFilename has no extension of its own.
        /// </summary>
        private const string defaultExtension = "tif";
        /// <summary>
        /// Stays null until the user saves a .jpg or .bmp through the dialog. It is then passed to
        /// the save dialog as the preselected filter.
        /// </summary>
        private int? lastFilterIndex = null;

        private ViewerControlViewModelBase viewerControlViewModel;

        /// <summary>
        /// Subscribes to both job directors, the project service and the layout service before any
        /// command exists, and OnDispose removes the same handlers. UpdateState runs last because
        /// it reads layoutService, licensing and the window's viewer visibility, which must all be
        /// set by then.
        /// </summary>
        public MainMenuViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            this.application = application;
            this.application.ProcessingJobDirector.StateChanged += JobDirector_StateChanged;
            this.application.AcquisitionJobDirector.StateChanged += JobDirector_StateChanged;
            this.projectService.CurrentProjectChanged += CurrentProjectChanged;
            this.mainWindowViewModel = mainWindowViewModel;
            layoutService = MapsServices.GetService<ILayoutService>();
            eventAggregator = MapsServices.GetService<IEventAggregator>();
            workflowService = MapsServices.GetService<IWorkflowService>();
            dialogService = MapsServices.GetService<IDialogService>();
            licensing = MapsServices.GetService<ILicenseService>();
            layoutService.PropertyChanged += layoutService_PropertyChanged;

            GenerateBugReportCommand = new MapsAsyncCommand(_ => GenerateBugReport(), nameof(GenerateBugReportCommand));
            OpenBugReportFolderCommand = new MapsCommand(_ => OpenBugReportFolder(), nameof(OpenBugReportFolderCommand));
            QuitCommand = new MapsCommand(_ => Quit(), nameof(QuitCommand));
            NewProjectCommand = new MapsCommand(_ => NewProject(), nameof(NewProjectCommand));
            OpenProjectHistoryCommand = new MapsCommand(_ => OpenProjectHistory(), nameof(OpenProjectHistoryCommand));
            ImportProjectCommand = new MapsCommand(_ => ImportProject(), nameof(ImportProjectCommand));
            ProjectPropertiesCommand = new MapsCommand(_ => ProjectProperties(), nameof(ProjectPropertiesCommand));
            SaveScreenshotAsCommand = new MapsCommand(_ => SaveScreenshotAs(), nameof(SaveScreenshotAsCommand));
            // A quick save with no prompt. When screenshots are disabled, GetScreenshotFilename
            // returns an empty name and SaveScreenshot returns at its own enabled check before
            // writing anything.
            SaveScreenshotCommand = new MapsCommand(_ => SaveScreenshot(GetScreenshotFilename(false)), nameof(SaveScreenshotCommand));
            CopyScreenshotCommand = new MapsCommand(_ => CopyScreenshotToClipboard(), nameof(CopyScreenshotCommand));
            SaveProjectCommand = new MapsCommand(_ => SaveProject(), nameof(SaveProjectCommand));
            OpenProjectFolderCommand = new MapsCommand(_ => OpenProjectFolder(), nameof(OpenProjectFolderCommand));
            ApplicationSettingsMenuCommand = new MapsCommand(ApplicationSettingsMenu, nameof(ApplicationSettingsMenuCommand));
            OpenHelpDeskCommand = new MapsCommand(_ => OpenHelpDeskInBrowser(), nameof(OpenHelpDeskCommand));
            ActivateTrialLisenseCommand = new MapsCommand(_ => ActivateTrialLicense(), nameof(ActivateTrialLisenseCommand));

            IsActivateTrialLisenseVisible = licensing.CanStartTrialLicense;

            UpdateState();
        }

        /// <summary>
        /// Hides the trial entry only when the window's prompt reports success. A cancelled or
        /// failed activation leaves the menu item visible.
        /// </summary>
        private void ActivateTrialLicense()
        {
            var success = mainWindowViewModel.PromptAndActivateTrialLicense();
            if (success)
            {
                IsActivateTrialLisenseVisible = false;
            }
        }

        /// <summary>
        /// Generates the report, then hands the folder that contains the generated file to the
        /// shell so the user sees it. Any exception is logged and shown in an error dialog instead
        /// of reaching the async command.
        /// </summary>
        private void GenerateBugReport()
        {
            try
            {
                string bugReportTarFile = BugReportService.GenerateBugReport("No comment", false);
                Process.Start(Path.GetDirectoryName(bugReportTarFile));
            }
            catch (Exception e)
            {
                Log.Error("Failed ot create bug report", e);
                DialogService.ShowUnexpectedError("Failed to generate bug report", e, false);
            }
        }

        /// <summary>
        /// Creates the user's bug report folder first if it does not exist, so the shell always
        /// gets an existing folder to open.
        /// </summary>
        private void OpenBugReportFolder()
        {
            if (!Directory.Exists(BugReportService.UserBugReportsPath))
            {
                Directory.CreateDirectory(BugReportService.UserBugReportsPath);
            }

            Process.Start(BugReportService.UserBugReportsPath);
        }

        /// <summary>
        /// Detaches every handler attached in the constructor and the current viewer's handler.
        /// Without this, the long-lived services would keep this view model alive and keep calling
        /// UpdateState.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                application.ProcessingJobDirector.StateChanged -= JobDirector_StateChanged;
                application.AcquisitionJobDirector.StateChanged -= JobDirector_StateChanged;
                projectService.CurrentProjectChanged -= CurrentProjectChanged;
                layoutService.PropertyChanged -= layoutService_PropertyChanged;
                if (viewerControlViewModel != null)
                {
                    viewerControlViewModel.PropertyChanged -= viewerControlViewModel_PropertyChanged;
                }
            }
            base.OnDispose(disposing);
        }

        /// <summary>
        /// The same handler serves both the acquisition and the processing director, because
        /// UpdateState reads both states each time.
        /// </summary>
        private void JobDirector_StateChanged(object sender, EventArgs e) => UpdateState();

        public IMapsCommand OpenBugReportFolderCommand { get; }
        public IMapsCommand OpenHelpDeskCommand { get; }
        public IMapsAsyncCommand GenerateBugReportCommand { get; }
        public IMapsCommand ActivateTrialLisenseCommand { get; }

        /// <summary>
        /// Other layout property changes are ignored. Only ActualLayout affects CanChangeProject,
        /// which UpdateState reads.
        /// </summary>
        private void layoutService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ILayoutService.ActualLayout))
            {
                UpdateState();
            }
        }

        /// <summary>
        /// Example: while only processing runs, acquisitionIdle is false, so New, Import, Save and
        /// Quit are disabled. Open history still follows only layoutService.CanChangeProject. Help
        /// desk and new-project visibility are left as they were when licensing is null.
        /// </summary>
        private void UpdateState()
        {
            var acquisitionIdle = AcqisitionIsIdle && ProcessingIsIdle;
            var changingProject = layoutService.CanChangeProject;
            NewProjectEnabled = acquisitionIdle && changingProject;
            if (licensing != null)
            {
                IsHelpDeskVisible = licensing.IsInternal && licensing.GetLicense(LicenseOptionName.InternalExtension).IsActivated;
                NewProjectVisible = licensing.CanCreateProjects;
            }
            OpenProjectHistoryEnabled = changingProject;
            ImportProjectEnabled = acquisitionIdle && changingProject;
            SaveProjectEnabled = acquisitionIdle;
            // Screenshots need both a visible main viewer and an open project, because
            // GetScreenshotFilename reads the current project's folder.
            ScreenshotCommandEnabled = mainWindowViewModel.WindowVisibilityViewModel.MainViewerVisibility == System.Windows.Visibility.Visible && projectService.CurrentProject != null;
            QuitEnabled = acquisitionIdle;
        }

        private void CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            // Both flags follow only whether a project is open, and they are set before
            // UpdateState refreshes the rest.
            ProjectPropertiesEnabled = projectService.CurrentProject != null;
            OpenProjectFolderEnabled = projectService.CurrentProject != null;
            // A remembered screenshot path inside the old project folder is moved to the same file
            // name in the new project folder, or kept as the bare name while no project is open.
            // Later quick saves then land in the current project rather than the previous one.
            if (e.PreviousProject != null && lastSaveFilename.StartsWith(e.PreviousProject.FileSystemLocation))
            {
                var savedFilename = Path.GetFileName(lastSaveFilename);
                if (savedFilename != null)
                {
                    lastSaveFilename = e.CurrentProject != null ? Path.Combine(e.CurrentProject.FileSystemLocation, savedFilename) : savedFilename;
                }
            }
            UpdateState();
        }

        /// <summary>
        /// Like the other flag properties below, the setter raises PropertyChanged only on a real
        /// change, so repeated UpdateState calls do not flood the view with notifications.
        /// </summary>
        public bool IsHelpDeskVisible
        {
            get => isHelpDeskVisible;
            set
            {
                if (isHelpDeskVisible != value)
                {
                    isHelpDeskVisible = value;
                    OnPropertyChanged(nameof(IsHelpDeskVisible));
                }
            }
        }

        public bool QuitEnabled
        {
            get => quitEnabled;
            set
            {
                if (quitEnabled != value)
                {
                    quitEnabled = value;
                    OnPropertyChanged(nameof(QuitEnabled));
                }
            }
        }

        /// <summary>
        /// Read live from the director on every access rather than cached, so the guards in Quit
        /// always see the current state.
        /// </summary>
        private bool AcqisitionIsIdle
        {
            get { return application.AcquisitionJobDirector.State == JobState.Idle; }
        }
        
        private bool ProcessingIsIdle
        {
            get { return application.ProcessingJobDirector.State == JobState.Idle; }
        }

        public bool NewProjectEnabled
        {
            get => newProjectEnabled;
            set
            {
                if (newProjectEnabled != value)
                {
                    newProjectEnabled = value;
                    OnPropertyChanged(nameof(NewProjectEnabled));
                }
            }
        }

        public bool NewProjectVisible
        {
            get => newProjectVisible;
            set
            {
                if (newProjectVisible != value)
                {
                    newProjectVisible = value;
                    OnPropertyChanged(nameof(NewProjectVisible));
                }
            }
        }

        public bool OpenProjectHistoryEnabled
        {
            get => openProjectHistoryEnabled;
            set
            {
                if (openProjectHistoryEnabled != value)
                {
                    openProjectHistoryEnabled = value;
                    OnPropertyChanged(nameof(OpenProjectHistoryEnabled));
                }
            }
        }

        public bool ImportProjectEnabled
        {
            get => importProjectEnabled;
            set
            {
                if (importProjectEnabled != value)
                {
                    importProjectEnabled = value;
                    OnPropertyChanged(nameof(ImportProjectEnabled));
                }
            }
        }

        public bool ProjectPropertiesEnabled
        {
            get => projectPropertiesEnabled;
            set
            {
                if (projectPropertiesEnabled != value)
                {
                    projectPropertiesEnabled = value;
                    OnPropertyChanged(nameof(ProjectPropertiesEnabled));
                }
            }
        }

        public bool ScreenshotCommandEnabled
        {
            get { return screenshotCommandEnabled; }
            set
            {
                if (screenshotCommandEnabled != value)
                {
                    screenshotCommandEnabled = value;
                    OnPropertyChanged(nameof(ScreenshotCommandEnabled));
                }
            }
        }
        
        /// <summary>
        /// The only flag with a private setter. Just UpdateState writes it.
        /// </summary>
        public bool SaveProjectEnabled
        {
            get => saveProjectEnabled;
            private set
            {
                if (saveProjectEnabled != value)
                {
                    saveProjectEnabled = value;
                    OnPropertyChanged(nameof(SaveProjectEnabled));
                }
            }
        }


        public bool OpenProjectFolderEnabled
        {
            get => openProjectFolderEnabled;
            set
            {
                if (openProjectFolderEnabled != value)
                {
                    openProjectFolderEnabled = value;
                    OnPropertyChanged(nameof(OpenProjectFolderEnabled));
                }
            }
        }

        public IMapsCommand QuitCommand { get; }

        public IMapsCommand NewProjectCommand { get; }

        public IMapsCommand OpenProjectHistoryCommand { get; }

        public IMapsCommand ImportProjectCommand { get; }

        public IMapsCommand ProjectPropertiesCommand { get; }

        public IMapsCommand SaveScreenshotAsCommand { get; }

        public IMapsCommand SaveScreenshotCommand { get; }

        public IMapsCommand CopyScreenshotCommand { get; }

        public IMapsCommand SaveProjectCommand { get; }

        public IMapsCommand OpenProjectFolderCommand { get; }

        public IMapsCommand ApplicationSettingsMenuCommand { get; }
        /// <summary>
        /// Builds the settings view from every settings tab control registered in the UI plugin
        /// container and shows it through the dialog service found in the application's own service
        /// container.
        /// </summary>
        private void ApplicationSettingsMenu(object param)
        {
            var viewModel = new SettingsViewModel(application.ServiceContainer.GetService<IUIPluginContainer>().GetControlInterfaces<ISettingsTabControl>());
            application.ServiceContainer.GetService<IDialogService>().ShowCustomContentDialog("SettingsDialog.Title", viewModel, true);
        }

        /// <summary>
        /// Does nothing when no project is open or its folder no longer exists on disk.
        /// </summary>
        private void OpenProjectFolder()
        {
            if (projectService.CurrentProject == null || !Directory.Exists(projectService.CurrentProject.FileSystemLocation))
            {
                return;
            }
            
            // The shell launch runs on a thread-pool thread so the UI thread does not wait on it.
            // The lambda reads CurrentProject again when it runs.
            ThreadPool.QueueUserWorkItem(a => Process.Start(projectService.CurrentProject.FileSystemLocation));
        }

        private void OpenHelpDeskInBrowser()
        {
            Process.Start("https://helpdesk.example/servicedesk/customer/portal/16");
        }

        /// <summary>
        /// The order matters. An import is cancelled only after the user agrees, and running job
        /// queues then block with an information message. QuitEnabled is cleared before the close
        /// request is published, so a second call while closing throws instead of publishing again.
        /// Returns false whenever a guard stops the quit.
        /// </summary>
        public bool Quit()
        {
            if (!CheckForImageImport())
            {
                return false;
            }
            if (!CheckForRunningJobs())
            {
                return false;
            }
            if (!QuitEnabled)
            {
                throw new ApplicationException("Cannot quit at this time.");
            }
            QuitEnabled = false;
            // OnBeforeClose is called before the close request goes out through the event
            // aggregator.
            OnBeforeClose();
            eventAggregator.PublishOnCurrentThread(new RequestCloseApp());
            return true;
        }

        /// <summary>
        /// Ends a running workflow and cancels an image import only if the user agrees to each
        /// dialog in turn. Declining either dialog leaves both the workflow and the import
        /// untouched when it is the first one.
        /// </summary>
        public void NewProject()
        {
            if (!CheckForWorkflow())
            {
                return;
            }
            if (!CheckForImageImport())
            {
                return;
            }
            OnRequestShowNewProject();
        }

        /// <summary>
        /// Uses the same two guards as NewProject before delegating to the project helper.
        /// </summary>
        public void OpenProjectHistory()
        {
            if (!CheckForWorkflow())
            {
                return;
            }
            if (!CheckForImageImport())
            {
                return;
            }
            ProjectHelperViewModel.OpenProjectHistory();
            return;
        }
        
        private void ImportProject()
        {
            if (!CheckForWorkflow())
            {
                return;
            }
            if (!CheckForImageImport())
            {
                return;
            }
            ProjectHelperViewModel.Import();
        }

        /// <summary>
        /// Only raises the request. Enabling depends on ProjectPropertiesEnabled, which
        /// CurrentProjectChanged keeps in step with whether a project is open.
        /// </summary>
        public void ProjectProperties()
        {
            OnRequestProjectProperties();
        }

        /// <summary>
        /// The false argument is passed straight to the project service.
        /// </summary>
        private void SaveProject()
        {
            projectService.SaveProject(false);
        }

        /// <summary>
        /// An empty name means the user cancelled the dialog or screenshots are disabled, so
        /// nothing is saved.
        /// </summary>
        public void SaveScreenshotAs()
        {
            var filename = GetScreenshotFilename(true);
            if (!string.IsNullOrEmpty(filename))
            {
                SaveScreenshot(filename);
            }
        }

        /// <summary>
        /// The screenshot bitmap is disposed after conversion. A null screenshot leaves the
        /// clipboard unchanged.
        /// </summary>
        public void CopyScreenshotToClipboard()
        {
            using (var bitmap = OnRequestScreenshot())
            {
                if (bitmap == null)
                {
                    return;
                }
                Clipboard.SetImage(Convert(bitmap));
            }
        }

        /// <summary>
        /// Locks the whole bitmap read-only and builds a WPF image from the locked pixel buffer.
        /// The byte count is the stride times the height, and the bitmap's DPI is carried over. The
        /// bitmap is unlocked only after BitmapSource.Create has consumed the buffer.
        /// </summary>
        public static BitmapSource Convert(System.Drawing.Bitmap bitmap)
        {
            var data = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly,
                bitmap.PixelFormat);

            var image = BitmapSource.Create(
                data.Width,
                data.Height,
                bitmap.HorizontalResolution,
                bitmap.VerticalResolution,
                PixelFormats.Bgra32,
                null,
                data.Scan0,
                data.Stride * data.Height,
                data.Stride);

            bitmap.UnlockBits(data);
            return image;
        }
        
        /// <summary>
        /// Takes a screen shot and saves it to the specified location.
        /// </summary>
        /// <param name="filename">File name and location to save image</param>
        /// <param name="withTimedMessage">Whether to show the image saved notification</param>
        public void SaveScreenshot(string filename, bool withTimedMessage = true)
        {
            // Also protects the quick-save path, where GetScreenshotFilename has already returned
            // an empty name for a disabled state.
            if (!ScreenshotCommandEnabled)
            {   // don't do anything if not enabled
                return;
            }

        // The screenshot is disposed when the block ends, whichever branch saved it.
        using (var screenshot = OnRequestScreenshot())
            {
                if (screenshot == null)
                {
                    return;
                }

                // The name is trimmed before its extension is read, so trailing spaces do not
                // defeat the extension match below.
                filename = filename.Trim();
                if (filename.Length > 0)
                {
                    // Matching is case-insensitive because of ToLower. For example, "Shot.JPEG" is
                    // saved as JPEG. An extension not listed falls back to the Save overload that
                    // takes no format.
                    switch (Path.GetExtension(filename).ToLower())
                    {
                        case ".png":
                            screenshot.Save(filename, ImageFormat.Png);
                            break;
                        case ".tif":
                        case ".tiff":
                            screenshot.Save(filename, ImageFormat.Tiff);
                            break;
                        case ".bmp":
                            screenshot.Save(filename, ImageFormat.Bmp);
                            break;
                        case ".jpg":
                        case ".jpeg":
                            screenshot.Save(filename, ImageFormat.Jpeg);
                            break;
                        default:
                            screenshot.Save(filename);
                            break;
                    }
                }
            }

            // Project-history screenshots pass false here, so no popup appears for them.
            if (withTimedMessage)
            {
                ShowImageSavedNotification(filename);
            }
        }

        public void ShowImageSavedNotification(string filename)
        {
            // Clicking the popup opens the saved file through OpenImage with the same name that
            // was passed to SaveScreenshot.
            MapsServices.GetService<INotificationPopupService>().Show("Image saved", "Image saved", "Click to open", () => OpenImage(filename));
        }

        /// <summary>
        /// Hands the file to the shell. A failure is shown to the user and logged rather than
        /// thrown back into the popup callback.
        /// </summary>
        private void OpenImage(string targetFilename)
        {
            try
            {
                Process.Start(targetFilename);
            }
            catch (Exception ex)
            {
                MapsServices.GetService<IDialogService>().ShowMessage("Open Image Failed", ex.Message, MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
                Log.Error("Error opening screenshot image from the notification popup", ex);
            }
        }

        /// <summary>
        /// Always writes ProjectHistoryScreenshot.png into the current project folder, with no
        /// dialog or popup. Any failure, including the lack of an open project, is only logged as a
        /// warning.
        /// </summary>
        public void SaveProjectHistoryScreenShot()
        {
            try
            {
                var filename = Path.Combine(projectService.CurrentProject.FileSystemLocation, "ProjectHistoryScreenshot.png");
                SaveScreenshot(filename, false);
            }
            catch(Exception ex)
            {
                Log.Warning("Error creating project screenshot", ex);
            }
        }

        /// <summary>
        /// If the filename already exists, increment the filename,
        /// Example: test.tif
        /// test.tif already exists, so this will become test_001.tif
        /// test_001.tif already exists, test_001.tif becomes test_002.tif
        /// etc.
        /// </summary>
        /// <param name="filename">The filname that needs to be incremented</param>
        /// <param name="defaultDirectoryName">
        /// default directory name in case the path is not specified in filename
        /// </param>
        /// <returns>new file name</returns>
        private string IncrementFilename(string filename,
                                            string defaultDirectoryName)
        {
            // The current working directory is the last fallback when neither the caller nor the
            // file name supplies a folder.
            if (string.IsNullOrEmpty(defaultDirectoryName))
            {
                // default dir name is mandatory
                defaultDirectoryName = Directory.GetCurrentDirectory();
            }
            // A bare name such as "screenshot.tif" has no directory part, so the default directory
            // is used.
            var directoryName = Path.GetDirectoryName(filename);
            if (string.IsNullOrEmpty(directoryName))
            {
                directoryName = defaultDirectoryName;
            }
            var switchFilename = Path.GetFileNameWithoutExtension(filename);
            const int DEFAULT_DIGITS = 3;
            int digits = DEFAULT_DIGITS;
            int count = 1;
            // A trailing numeric part after the last underscore is taken as the previous counter.
            // For "shot_07", digits becomes 2 and count becomes 8, and the base becomes "shot".
            // For "test", the counter starts at 1 with 3 digits.
            string[] partialStrs = switchFilename.Split('_');
            int fileCountVal;
            if (partialStrs.Length > 1 && int.TryParse(partialStrs[partialStrs.Length - 1], out fileCountVal))
            {
                digits = partialStrs[partialStrs.Length - 1].Length;
                count = fileCountVal + 1;
                Array.Resize<string>(ref partialStrs, partialStrs.Length - 1);
                switchFilename = string.Join("_", partialStrs);
            }
            // The "D" format pads to the stored width but never truncates, so "_9" is followed by
            // "_10".
            var tmpNewFilename = switchFilename + "_" + count.ToString(string.Format("D{0}", digits));
            // The ".*" pattern treats a file with the same base name and any extension as taken.
            // Existing test_001.png and test_001.tif both move the counter on to test_002. Only
            // the top directory is searched.
            while (Directory.GetFiles(directoryName, tmpNewFilename + ".*",
                                        SearchOption.TopDirectoryOnly).Length != 0)
            {
                count++;
                tmpNewFilename = switchFilename + "_" + count.ToString(string.Format("D{0}", digits));
            }
            // The returned path has no extension. The caller adds one through the save dialog or
            // Path.ChangeExtension.
            return Path.Combine(directoryName, tmpNewFilename);
        }

        /// <summary>
        /// Returns an empty string when screenshots are disabled or the dialog is not confirmed.
        /// Otherwise it returns the chosen or generated path and stores it in lastSaveFilename, so
        /// the next call numbers from that name.
        /// </summary>
        private string GetScreenshotFilename(Boolean prompt)
        {
            if (!ScreenshotCommandEnabled)
            {
                return "";
            }
            // The current project's folder is the default directory. ScreenshotCommandEnabled
            // being true guarantees an open project here.
            string filename = IncrementFilename(lastSaveFilename, projectService.CurrentProject.FileSystemLocation);
            string filter = "Tiff Image (*.tif)|*.tif|Jpeg Image (*.jpg)|*.jpg|Bitmap Image (*.bmp)|*.bmp";
            // The extension keeps its leading dot, for example ".tif". Path.ChangeExtension below
            // accepts it with or without the dot.
            string defaultExt = Path.GetExtension(lastSaveFilename);
            if (string.IsNullOrEmpty(defaultExt))
            {
                defaultExt = defaultExtension;
            }
            if (prompt)
            {
                // The suggested name is the next free numbered name, and the remembered filter
                // index preselects the last non-default format.
                var result = dialogService.PromptForSaveFile("Choose a file to save screenshot",
                                                            projectService.CurrentProject.FileSystemLocation,
                                                            filename,
                                                            filter,
                                                            defaultExt,
                                                            true,
                                                            lastFilterIndex);
                if (result.Result == MessageDialog.Result.Ok)
                {
                    filename = result.SelectedFilename;
                    lastSaveFilename = filename;
                    // The indexes follow the filter string's order (tif 1, jpg 2, bmp 3). Any
                    // other extension leaves the remembered index unchanged.
                    switch (Path.GetExtension(filename).ToLower())
                    {
                        case ".jpg":
                            lastFilterIndex = 2;
                            break;
                        case ".bmp":
                            lastFilterIndex = 3;
                            break;
                    }

                    return filename;
                }
            }
            else
            {
                // Example: with lastSaveFilename "C:\p\screenshot.tif", the generated
                // "C:\p\screenshot_001" becomes "C:\p\screenshot_001.tif".
                if (!Path.HasExtension(filename))
                {
                    filename = Path.ChangeExtension(filename, defaultExt);
                }
                lastSaveFilename = filename;
                return filename;
            }
            return string.Empty;
        }

        /// <summary>
        /// Moves the PropertyChanged handler from the old viewer to the new one, so only the
        /// attached viewer can trigger UpdateState. Assigning the same instance again does nothing.
        /// </summary>
        public ViewerControlViewModelBase ViewerControlViewModel
        {
            get { return viewerControlViewModel; }
            set
            {
                if (viewerControlViewModel != value)
                {
                    if (viewerControlViewModel != null)
                    {
                        viewerControlViewModel.PropertyChanged -= viewerControlViewModel_PropertyChanged;
                    }
                    viewerControlViewModel = value;
                    if (viewerControlViewModel != null)
                    {
                        viewerControlViewModel.PropertyChanged += viewerControlViewModel_PropertyChanged;
                    }
                    UpdateState();
                }
            }
        }

        /// <summary>
        /// Reacts only to the AlignmentMode property. The property name is looked up through
        /// reflection rather than written as a literal.
        /// </summary>
        private void viewerControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == typeof(ViewerControlViewModel).GetProperty("AlignmentMode").Name)
            {
                UpdateState();
            }
        }

        /// <summary>
        /// Returns true at once when no workflow runs, so callers continue without any dialog.
        /// </summary>
        private bool CheckForWorkflow()
        {
            if (workflowService.WorkflowInProgress)
            {
                // The returned dialog result decides the path. Only OK ends the workflow and
                // lets the caller continue; any other result aborts the caller.
                if (dialogService.ShowMessage("Workflow in progress...", "A workflow is in progress. Switching projects will cancel out of the workflow.\nDo you want to continue?", MessageDialog.ButtonPreset.OkCancel, MessageDialog.DialogIcon.Question) == MessageDialog.Result.Ok)
                {
                    workflowService.EndWorkflow(true);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the import state from the main window's image import view model. The cancel
        /// happens before the caller continues.
        /// </summary>
        private bool CheckForImageImport()
        {
            if (mainWindowViewModel.ImageImportViewModel.IsImportInProgress)
            {
                // As with the workflow check, only an OK result cancels the import and returns
                // true.
                if (DialogService.ShowMessage("Image import in progress...", "An image import is in progress. This will cancel the import.\nDo you want to continue?", MessageDialog.ButtonPreset.OkCancel, MessageDialog.DialogIcon.Warning) == MessageDialog.Result.Ok)
                {
                    mainWindowViewModel.ImageImportViewModel.Cancel();
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Acquisition is checked first, so when both queues run, only the acquisition message is
        /// shown. Returns false to block the quit either way.
        /// </summary>
        private bool CheckForRunningJobs()
        {
            // there is no cancel job queue option in Perseus
            if (!AcqisitionIsIdle)
            {
                var msg = "Cannot exit while acquisition job queue is running. Stop Job queue before closing.";
                dialogService.ShowMessage("Job queue is running", msg, MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Information);
                return false;
            }
            if (!ProcessingIsIdle)
            {
                var msg = "Cannot exit while processing job queue is running. Stop Job queue before closing.";
                dialogService.ShowMessage("Job queue is running", msg, MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Information);
                return false;
            }
            return true;
        }
    }
}
