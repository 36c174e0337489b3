/*
 * Builds the main window's view model. It starts the Perseus application, looks up services from
 * MapsServices, creates the child view models the window binds to and wires their events to each
 * other. Once the view calls MainWindowLoaded, it checks the license and the system requirements
 * and settles the project data folder, then opens a command-line project or asks for one. While
 * running, it shows project load and save progress, turns job director errors and warnings into
 * dialogs, copies the selected layer into the child view models, and tracks the microscope
 * connection and the workflow state. Closing goes through a RequestCloseApp message, and
 * restarting goes through StopJobQueue, which waits for both job directors; OnDispose unhooks most
 * of these subscriptions.
 */
namespace Maps.UI.ViewModels
{
  using Rendario.Applications.Perseus.HolderManager;
  using Rendario.Applications.Perseus.Interfaces;
  using Rendario.Applications.Perseus.Project;
  using Maps.Common;
  using Maps.Common.PerseusBase;
  using Maps.Common.Services;
  using Maps.Common.Types;
  using Maps.Common.Utils;
  using Maps.Common.ValueConverters;
  using Maps.Licensing;
  using Maps.Licensing.Interfaces;
  using Maps.Plugins.Interfaces;
  using Maps.Plugins.Interfaces.Services;
  using Maps.Plugins.Interfaces.Services.AutoUpdateService;
  using Maps.Plugins.Interfaces.Services.DialogFactoryService;
  using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
  using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
  using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
  using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
  using Maps.Plugins.Interfaces.Services.NotificationPopupService;
  using Maps.Plugins.Interfaces.Services.NotificationsService;
  using Maps.Plugins.Interfaces.Workflow;
  using Maps.Plugins.Services;
  using Maps.Plugins.ViewModels;
  using Maps.Plugins.ViewModels.Messaging;
  using Maps.Plugins.ViewModels.Workflow;
  using Maps.Plugins.Views.Utilities;
  using Maps.UI.ViewModels.JobControlViewModels;
  using Maps.UI.ViewModels.Messages;
  using Maps.UI.ViewModels.Utility;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Collections.Specialized;
  using System.ComponentModel;
  using System.Configuration;
  using System.Diagnostics;
  using System.Drawing;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows;
  using Point = System.Windows.Point;

  /// <summary>
  /// Implements IHandle&lt;RequestCloseApp&gt; so that any part of the application can publish
  /// RequestCloseApp on the event aggregator and reach Handle, which quits and closes the window.
  /// The constructor subscribes the instance to the aggregator.
  /// </summary>
  public class MainWindowViewModel : ViewModelBase, IHandle<RequestCloseApp>
  {
    #region Fields
    private readonly ILayoutService layoutService;
    private readonly Plugins.Interfaces.Services.IWorkflowService workflowService;
    private readonly ILicenseService licenseService;
    private readonly IZStackBrowserService zStackBrowserService;
    private readonly ILayersManagerService layersManagerService;
    private readonly ISelectionService selectionService;
    private readonly ILayerActionPanelService layerActionPanelService;
    private readonly IUIPluginContainer uiPluginContainer;
    private readonly IDispatcherService dispatcherService;
    private readonly IFocalReferencePlaneService focalReferencePlaneService;
    private readonly ITileLayerService tileLayerService;
    private readonly Rendario.Applications.Perseus.Interfaces.IConfigurationService configurationService;
    private readonly Rendario.Applications.Perseus.Interfaces.IProjectService projectService;
    private readonly INotificationsService notificationsService;
    private readonly INotificationPopupService notificationPopupService;
    private readonly Maps.Plugins.Interfaces.Services.ITranslationService translationService;
    /// <summary>
    /// Project folder passed in at startup. When it is non-empty, MainWindowLoaded loads or imports
    /// it instead of showing the project request.
    /// </summary>
    private readonly string projectFolderPath;
    /// <summary>
    /// Callback from the view that closes the window. Handle invokes it last, after the application
    /// has quit and the acquisition job queue tab is disposed.
    /// </summary>
    private readonly Action requestAppClose;
    private readonly IEventAggregator eventAggregator;
    /// <summary>
    /// Backing field for CurrentRangeEditViewModel. When it holds a ChannelCorrelationViewModel,
    /// that channel's IsSelected flag is kept true.
    /// </summary>
    private object currentRangeEditViewModel;
    private JobTasksViewModel jobTasksViewModel;
    private bool microscopeConnected;
    private MicroscopeConnectionState microscopeConnectionState;
    /// <summary>
    /// Filled as a side effect of CanShowHelpCommandExecute. ShowHelp reads this field and does not
    /// read the setting itself.
    /// </summary>
    private string userGuidePath;
    private bool alignmentInProgress;
    private bool holderAlignmentInProgress;
    private bool manualAdjustInProgress;
    private double mainTabControlHeight;
    private double layerControlHeight;
    private Point lastWindowPosition;
    private string projectName;
    private WorkflowViewModel currentWorkflow;
    private bool workflowsAvailable;
    /// <summary>
    /// Progress dialog that exists only between ProjectLoadBegin and ProjectLoadEnd. The progress
    /// and description handlers write into its content.
    /// </summary>
    private IProgressDialogViewModel<IProgressContentViewModel> loadDialog;
    /// <summary>
    /// Created only for saves that are not quiet. SaveEnd closes it only for those saves.
    /// </summary>
    private IProgressDialogViewModel<IProgressContentViewModel> saveWorkDialog;
    /// <summary>
    /// Starts as the raw Title setting. The constructor replaces it with the title plus the
    /// version, and the platform name for the offline viewer.
    /// </summary>
    private string windowTitle = ConfigurationManager.AppSettings["Title"];
    /// <summary>
    /// Copy of the microscope manager's status list. UpdateMicroscopeManagerStatusList rebuilds it
    /// whole on each change of the source list, so the view binds to this copy and not to the
    /// manager's list.
    /// </summary>
    private readonly ObservableCollection<MicroscopeMessage> microscopeManagerStatusList = new ObservableCollection<MicroscopeMessage>();
    #endregion

    /// <summary>
    /// Resolved from MapsServices on every access rather than stored in a field. Update,
    /// IsUpdateReady and the subscribe and unsubscribe calls each get the service anew.
    /// </summary>
    private IAutoUpdateService AutoUpdateService => MapsServices.GetService<IAutoUpdateService>();

    #region Constructor
    /// <summary>
    /// Creates and initializes PerseusApplication before anything else, because most of the child
    /// view models below take it or one of its managers. Child view models are created in
    /// dependency order: a view model passed into another constructor has to exist before that
    /// constructor runs.
    /// </summary>
    public MainWindowViewModel(Action requestAppClose, bool startOfflineViewer, bool isLaunchedByUIAutomation, string projectFolderPath)
    {
      PerseusApplication = new Rendario.Applications.Perseus.App.PerseusApplication(startOfflineViewer, isLaunchedByUIAutomation);
      PerseusApplication.Initialize();

      licenseService = MapsServices.GetService<ILicenseService>();
      layoutService = MapsServices.GetService<ILayoutService>();
      workflowService = MapsServices.GetService<Plugins.Interfaces.Services.IWorkflowService>();
      zStackBrowserService = MapsServices.GetService<IZStackBrowserService>();
      layersManagerService = MapsServices.GetService<ILayersManagerService>();
      selectionService = MapsServices.GetService<ISelectionService>();
      layerActionPanelService = MapsServices.GetService<ILayerActionPanelService>();
      uiPluginContainer = MapsServices.GetService<IUIPluginContainer>();
      dispatcherService = MapsServices.GetService<IDispatcherService>();
      focalReferencePlaneService = MapsServices.GetService<IFocalReferencePlaneService>();
      tileLayerService = MapsServices.GetService<ITileLayerService>();
      configurationService = MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IConfigurationService>();
      projectService = MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IProjectService>();
      notificationsService = MapsServices.GetService<INotificationsService>();
      notificationPopupService = MapsServices.GetService<INotificationPopupService>();
      translationService = MapsServices.GetService<Maps.Plugins.Interfaces.Services.ITranslationService>();

      this.requestAppClose = requestAppClose;
      this.projectFolderPath = projectFolderPath;
      
      ViewModelBase.RequestShowImportProject += MainWindowViewModel_RequestShowImportProject;

      // The microscope controls commands only raise the static ViewModelBase show and hide events.
      // The window that reacts to them listens elsewhere.
      DetachMicroscopeControlsCommand = new MapsCommand(_ => DetachMicroscopeControls(), nameof(DetachMicroscopeControlsCommand), false);
      AttachMicroscopeControlsCommand = new MapsCommand(_ => AttachMicroscopeControls(), nameof(AttachMicroscopeControlsCommand), false);
      ShowTemplatesCommand = new MapsCommand(_ => OnShowTemplates(), nameof(ShowTemplatesCommand), false);
      ShowHelpCommand = new MapsCommand(_ => this.ShowHelp(), CanShowHelpCommandExecute, nameof(ShowHelpCommand), false);

      StartWorkflowCommand = new MapsCommand(new Action<object>(this.SelectWorkflow), nameof(StartWorkflowCommand), false);
      QuitWorkflowCommand = new MapsCommand(_ => this.QuitWorkflow(), nameof(QuitWorkflowCommand), false);
      ExpandWorkflowStepsCommand = new MapsCommand((object param) => { this.ExpandWorkflowSteppers(); }, nameof(ExpandWorkflowStepsCommand), false);

      UpdateCommand = new MapsCommand(_ => Update(), nameof(UpdateCommand), false);
      // A missing UseTopMostDialogs setting falls back to the text "false". Any value other than a
      // boolean string makes Convert.ToBoolean throw, which fails the constructor.
      ViewModelBase.UseTopMostDialogs = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["UseTopMostDialogs"] ?? "false");

      //Set heights based on the screen dpi for 1920x1080
      using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
      {
        // Graphics.FromHwnd(IntPtr.Zero) measures the desktop. A value above 96 means scaling
        // above 100 percent, which selects the smaller layout heights.
        double dpiy = g.DpiX;
        MainTabControlHeight = dpiy > 96 ? 426 : 526;
        // The layer control gets whatever screen height remains after the fixed part of the
        // layout. At 96 dpi on a 1080-unit screen, 1080 - 820 = 260. At higher dpi, 1080 - 702 =
        // 378.
        LayerControlHeight = SystemParameters.VirtualScreenHeight - (dpiy > 96 ? 702 : 820);
        // Keeps a minimum height on short screens. For example, a 960-unit screen at 96 dpi gives
        // 960 - 820 = 140, which is raised to 200.
        if (LayerControlHeight < 200)
        {
          LayerControlHeight = 200;
        }
      }

      ViewModelBase.ShowRangeEdit += MainWindowViewModel_ShowRangeEdit;
      ViewModelBase.HideRangeEdit += MainWindowViewModel_HideRangeEdit;

      PerseusApplication.RestartRequested += PerseusApplication_RestartRequested;

      // The aggregator comes from the Perseus service container. Subscribe(this) registers Handle
      // for RequestCloseApp, which the license checks and StartTrial publish to shut down.
      this.eventAggregator = this.PerseusApplication.ServiceContainer.GetService<IEventAggregator>();
      this.eventAggregator.Subscribe(this);

      this.WindowVisibilityViewModel = new WindowVisibilityViewModel(this.PerseusApplication, this);

      #region Job Control Tab
      // There is one job queue tab per job director. The acquisition tab keeps its default
      // settings.
      this.JobQueueTabViewModel = new JobQueueTabViewModel(this.PerseusApplication, this.PerseusApplication.AcquisitionJobDirector);

      // The processing tab uses run buttons with its own translation keys. It hides the
      // post-action controls and the select buttons that the acquisition tab shows.
      this.ProcessingJobQueueTabViewModel = new JobQueueTabViewModel(this.PerseusApplication, this.PerseusApplication.ProcessingJobDirector)
      {
        StopText = "JobQueueTabView.STOP_PROCESSING",
        StartText = "JobQueueTabView.RUN_PROCESSING",
        UseRunButtons = true,
        PostActionsControlsIsVisible = false,
        SelectButtonsAreVisible = false
      };

      this.JobControlStatusViewModel = new JobControlStatusViewModel(this.PerseusApplication.AcquisitionJobDirector, this.PerseusApplication.ProcessingJobDirector);

      this.ProcessingJobCompleteNotificationViewModel = new ProcessingJobCompleteNotificationViewModel(this.PerseusApplication.ProcessingJobDirector);
      this.NotificationsTabViewModel = new NotificationsTabViewModel(this.notificationsService);

      LiveImagingViewModel = new LiveImagingViewModel(PerseusApplication.ActiveMicroscopeManager, this.PerseusApplication.PluginContainer.GetService<ILiveImagingSource>(), PerseusApplication.ServiceContainer.GetService<ISystemLockService>(), layoutService);
      ImageEditControlViewModel = new ImageEditControlViewModel(this.PerseusApplication.PluginContainer);

      MultiChannelCorrelationViewModel = new MultiChannelCorrelationViewModel(this.PerseusApplication.ImageAnalysisManager, this.PerseusApplication.ImagePyramidManager);
      MultiChannelCorrelationViewModel.SelectedChannelChanged += MultiChannelCorrelationViewModel_SelectedChannelChanged;

      this.JobTasksViewModel = new JobTasksViewModel();

      GroupEditControlViewModel = new GroupEditControlViewModel(this.PerseusApplication);
      AboutViewModel = new AboutViewModel(this.PerseusApplication);
      LicenseTermsViewModel = new LicenseTermsViewModel();

      // The viewer view model is created before everything that takes it: the presentation menu
      // item, scan rotation, layer control and the three toolboxes. These objects also receive the
      // viewer through a constructor argument or property, so moving this line down breaks them.
      ViewerControlViewModel = ViewerControlViewModel.Create(PerseusApplication, this);

      PresentationModeViewModel = new PresentationModeMenuItemViewModel(ViewerControlViewModel);

      AnnotationViewModel = new AnnotationViewModel(this.PerseusApplication.PluginContainer);
      MeasurementViewModel = new MeasurementViewModel();
      FontFormatTabViewModel = new FontFormatTabViewModel();
      GridSquaresViewModel = new GridSquaresViewModel();

      OverviewViewerControlViewModel = new OverviewViewerControlViewModel(this.PerseusApplication, this);
      this.PropertiesTabViewModels = new ObservableCollection<object>();
      // The properties tab list starts with the overview viewer as its only entry.
      this.PropertiesTabViewModels.Add(OverviewViewerControlViewModel);

      CoarseAlignmentViewModel = CoarseAlignmentViewModel.CreateCoarseAlignmentViewModel(this.PerseusApplication, this);
      ScanRotationViewModel = new ScanRotationViewModel(this.PerseusApplication, ViewerControlViewModel, this);
      ZStackBrowserViewModel = new ZStackBrowserViewModel(this.PerseusApplication, this.zStackBrowserService, this);
      ImageImportViewModel = new ImageImportViewModel(MapsServices.GetService<IApplicationService>());

      // Needs the viewer, multi-channel, scan rotation, Z-stack and image import view models
      // already built. It also gets both job directors and the project watcher, so that layer
      // state follows acquisition, processing and project changes.
      LayerControlViewModel = new LayerControlViewModel(
        this.PerseusApplication.ImagePyramidManager,
        this.PerseusApplication.PerseusApplicationInfo,
        this.PerseusApplication.ActiveMicroscopeManager,
        this.PerseusApplication.StitchManager,
        ViewerControlViewModel,
        MultiChannelCorrelationViewModel,
        ScanRotationViewModel,
        ZStackBrowserViewModel,
        ImageImportViewModel,
        this.PerseusApplication.ProcessingJobDirector,
        this.PerseusApplication.AcquisitionJobDirector,
        this.PerseusApplication.PluginContainer,
        this.PerseusApplication.ProjectWatcher);

      this.FineAlignmentViewModel = new FineAlignmentViewModel(this.PerseusApplication, this);
      DragAlignmentViewModel = new DragAlignmentViewModel(PerseusApplication, this);

      ActionToolBoxViewModel = new ActionToolBoxViewModel(this.PerseusApplication, this) { ViewerControlViewModel = ViewerControlViewModel };
      ViewerToolBoxViewModel = new ViewerToolBoxViewModel(this.PerseusApplication, this, selectionService, layersManagerService) { ViewerControlViewModel = ViewerControlViewModel };
      MainMenuViewModel = new MainMenuViewModel(this.PerseusApplication, this) { ViewerControlViewModel = ViewerControlViewModel };

      // HolderAlignmentViewModel exists only when the Hardware license option is activated.
      // Otherwise it stays null, which is why the holder, project change and alignment code checks
      // it before use. HolderLayerViewModel is always created.
      if (licenseService.GetLicense(LicenseOptionName.Hardware).IsActivated)
      {
        this.HolderAlignmentViewModel = new HolderAlignmentViewModel(this.PerseusApplication, this);
      }

      this.MipViewModel = new MipViewModel(this.PerseusApplication, this);
      this.TileAlignmentViewModel = new TileAlignmentViewModel(this.PerseusApplication, this);
      this.HolderLayerViewModel = new HolderLayerViewModel(this.PerseusApplication, this);
     
      this.LayerGroupsViewModel = new LayerGroupsViewModel();
      this.StagePositionViewModel = new StagePositionViewModel(this.PerseusApplication, this);

      this.AlignViewModel = new AlignViewModel(this.PerseusApplication, this.ScanRotationViewModel, this);
      this.StitchViewModel = new StitchViewModel(this.PerseusApplication);

      // The main tab control receives the aggregator so it can take part in the same messages. It
      // also gets the multi-channel and overview view models, which must already exist.
      MainTabControlViewModel = new MainTabControlViewModel(this, MultiChannelCorrelationViewModel, OverviewViewerControlViewModel, this.eventAggregator);

      CreateTileSetTemplateViewModel = new CreateTileSetTemplateViewModel(tileLayerService, uiPluginContainer, this.DialogService, translationService);
      ProcessingManagerViewModel = new ProcessingManagerViewModel(PerseusApplication);
      LayerActionPanelViewModel = new LayerActionPanelViewModel(PerseusApplication, layersManagerService, selectionService, layerActionPanelService, uiPluginContainer, dispatcherService);

      this.GlobalFocalReferencePlaneStatusViewModel = new GlobalFocalReferencePlaneStatusViewModel(focalReferencePlaneService);
      #endregion

      LayerControlViewModel.PropertyChanged += LayerControlViewModel_PropertyChanged;
      LayerControlViewModel.CenterViewRequested += LayerControlViewModel_CenterViewRequested;
      LayerControlViewModel.RotateToRequested += LayerControlViewModel_RotateToRequested;

      ActionToolBoxViewModel.PropertyChanged += ActionToolBoxViewModel_PropertyChanged;
      ViewerToolBoxViewModel.ToolSelected += ViewerToolBoxViewModel_ToolSelected;

      // Two handlers listen to CurrentProjectWillBeSaved: this one stores the viewer's field of
      // view in the project, and ProjectManager_SaveBegin shows the save dialog.
      this.projectService.CurrentProjectChanged += ProjectManager_CurrentProjectChanged;
      this.projectService.CurrentProjectWillBeSaved += ProjectManager_CurrentProjectWillBeSaved;

      // Both job directors share one error handler and one warning handler. The dialogs look the
      // same whether an acquisition job or a processing job raised them.
      PerseusApplication.AcquisitionJobDirector.Error += JobDirector_Error;
      PerseusApplication.AcquisitionJobDirector.Warning += JobDirector_Warning;
      PerseusApplication.ProcessingJobDirector.Error += JobDirector_Error;
      PerseusApplication.ProcessingJobDirector.Warning += JobDirector_Warning;

      this.projectService.ProjectLoadBegin += ProjectManager_LoadBegin;
      this.projectService.ProjectLoadEnd += ProjectManager_LoadEnd;
      this.projectService.ProjectLoadProgressChanged += ProjectManager_LoadProgressChanged;
      this.projectService.ProjectLoadCurrentActivityDescriptionChanged += ProjectManager_ProjectLoadCurrentActivityDescriptionChanged;
      this.projectService.CurrentProjectWillBeSaved += ProjectManager_SaveBegin;
      this.projectService.CurrentProjectHasBeenSaved += ProjectManager_SaveEnd;
      PerseusApplication.StitchManager.RegistrationSuccessiveErrors += StitchManager_RegistrationSuccessiveErrors;
      PerseusApplication.ImagePyramidManager.ImagePyramidSuccessiveErrors += ImagePyramidManager_SuccessiveErrors;

      PerseusApplication.ProjectWatcher.HolderChanged += ProjectWatcher_HolderChanged;

      // The active microscope manager can be null. Without it, no status list or connection events
      // are hooked, and the window shows the microscope as disconnected.
      if (this.ActiveMicroscopeManager != null)
      {
        this.PerseusApplication.ActiveMicroscopeManager.StatusList.CollectionChanged += mmStatusList_CollectionChanged;

        MicroscopeConnected = this.PerseusApplication.ActiveMicroscopeManager.IsConnected;
        // The first copy of the status list is queued through Asynchronize, like the later updates
        // from mmStatusList_CollectionChanged. The list fills after the constructor has returned.
        Asynchronize(UpdateMicroscopeManagerStatusList);
      }
      else
      {
        MicroscopeConnected = false;
      }

      // Copies the toolbox animation setting into both viewers once at startup.
      // ActionToolBoxViewModel_PropertyChanged keeps them in step after that.
      ViewerControlViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;
      TileAlignmentViewModel.ViewerViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;

      ShowHelpCommand.RaiseCanExecuteChanged();
      // Both fields already start false and the setters raise only on change, so these lines send
      // no notification at construction.
      HolderAlignmentInProgress = false;
      ManualAdjustInProgress = false;

      ViewModelBase.HideMicroscopeControlsWindow += ViewModelBase_HideMicroscopeControlsWindow;
      ViewModelBase.ShowMicroscopeControlsWindow += ViewModelBase_ShowMicroscopeControlsWindow;

      // Assigning through the property also writes the value into IUserInterfaceSettings. Because
      // the field already holds (0,0), the first assignment writes nothing, and the saved position
      // from the settings then replaces it when settings exist.
      this.LastWindowPosition = new Point(0, 0);
      var settings = configurationService.GetSettings<IUserInterfaceSettings>();
      if (settings != null)
      {
        LastWindowPosition = settings.LastWindowPosition;
      }

      if (this.ActiveMicroscopeManager != null)
      {
        this.ActiveMicroscopeManager.IsConnectedChanged += MicroscopeManager_IsConnectedChanged;
        // The initial state is read before the handler is attached. With no microscope manager,
        // the state starts as Idle.
        microscopeConnectionState = this.ActiveMicroscopeManager.ConnectionState;
        this.ActiveMicroscopeManager.ConnectionStateChanged += MicroscopeManager_ConnectionStateChanged;
      }
      else
      {
        microscopeConnectionState = MicroscopeConnectionState.Idle;
      }

      // Runs before the workflow events are hooked, so a workflow already in progress is shown at
      // startup. It sets ViewerControlViewModel.CurrentTool, so it must follow the viewer's
      // creation.
      UpdateCurrentWorkflow();
      this.workflowService.WorkflowStarted += WorkflowStarted;
      this.workflowService.WorkflowEnded += WorkflowEnded;
      this.workflowService.ChangePanelVisibilityRequested += ChangeWorkflowPanelVisibilityRequested;

      string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
      if (PerseusApplication.PerseusApplicationInfo.IsOfflineViewer)
      {
        WindowTitle = string.Format("{0} {1} {2}", ConfigurationManager.AppSettings["Title"], PerseusApplication.PerseusApplicationInfo.CurrentPlatform, version);
      }
      else
      {
        WindowTitle = string.Format("{0} {1}", ConfigurationManager.AppSettings["Title"], version);
      }

      // A prerelease build appends its remaining trial days, for example " - (Prerelease, 12 days
      // remaining)".
      if (PrereleaseTrial.IsPrereleaseVersion)
      {
        WindowTitle += string.Format(" - (Prerelease, {0} days remaining)", PrereleaseTrial.GetRemainingTime().Days);
      }

      // Sets the project name shown in the window if a project is already current. With no
      // project, ProjectName stays unset.
      UpdateProjectName();

      AutoUpdateService.IsUpdateReadyChanged += AutoUpdateService_IsUpdateReadyChanged;
    }
    #endregion

    private void ViewerToolBoxViewModel_ToolSelected(object sender, ToolSelectedEventArgs e)
    {
      ViewerControlViewModel.CurrentTool = e.ViewerTool;
    }

    private void LayerControlViewModel_RotateToRequested(object sender, RotateToEventArgs e)
    {
      ViewerControlViewModel.RotateTo(e.Layer);
    }

    private void LayerControlViewModel_CenterViewRequested(object sender, CenterViewEventArgs e)
    {
      ViewerControlViewModel.CenterOn(e.Layers, false);
    }

    /// <summary>
    /// Forwards the extra arguments requested by the application to the view's restart, which
    /// starts the new process with them.
    /// </summary>
    private void PerseusApplication_RestartRequested(object sender, RestartRequestEventArgs e)
    {
      OnRequestRestart(new RestartEventArgs(e.AddArgs.ToArray()));
    }

    private void MainWindowViewModel_RequestShowImportProject(object sender, ShowEventArgs e)
    {
    }

    /// <summary>
    /// IsUpdateReady is computed from the service, so the view learns of a change only through this
    /// explicit notification.
    /// </summary>
    private void AutoUpdateService_IsUpdateReadyChanged(object sender, EventArgs e)
    {
      OnPropertyChanged(nameof(IsUpdateReady));
    }

    /// <summary>
    /// Asks before updating, because a successful update closes Maps. If AutoUpdateService.Update
    /// throws, the error is logged and a message tells the user to update manually, and Maps keeps
    /// running.
    /// </summary>
    private void Update()
    {
      var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog(
        string.Format("New version {0} available", AutoUpdateService.NewVersion),
        string.Format("Do you want to update? This will close Maps and install new version {0}", AutoUpdateService.NewVersion),
        ButtonPreset.OkCancel, DialogIcon.Information);
      // Renames the first button of the OK/Cancel preset to "Update". The result compared below is
      // still Result.Ok.
      dialog.Buttons[0].Text = "Update";

      if (dialog.ShowDialog() == Result.Ok)
      {
        try
        {
          AutoUpdateService.Update();
        }
        catch (Exception ex)
        {
          Log.Error("Failed to update", ex);
          DialogService.ShowMessage("Failed to update", "Update is not available at the moment. Please update manually", ButtonPreset.Ok, DialogIcon.Information);
        }
      }
    }

    public IMapsCommand UpdateCommand { get; }
    /// <summary>
    /// Read straight from the auto-update service each time. AutoUpdateService_IsUpdateReadyChanged
    /// raises the change notification for it.
    /// </summary>
    public bool IsUpdateReady => AutoUpdateService.IsUpdateReady;

    #region Workflow
    /// <summary>
    /// Shows the workflow panel, then rebuilds the workflow view model and the viewer tool for the
    /// workflow that just started. WorkflowEnded does the same with the panel collapsed.
    /// </summary>
    private void WorkflowStarted(object sender, EventArgs eventArgs)
    {
      this.WindowVisibilityViewModel.WorkflowPanelVisibility = Visibility.Visible;
      UpdateCurrentWorkflow();
    }

    private void WorkflowEnded(object sender, EventArgs eventArgs)
    {
      this.WindowVisibilityViewModel.WorkflowPanelVisibility = Visibility.Collapsed;
      UpdateCurrentWorkflow();
    }

    /// <summary>
    /// Rebuilt on every start and end, so the panel always matches the service's current workflow.
    /// Alignment workflows in progress select the workflow layer alignment tool. Any other state
    /// clears the tool.
    /// </summary>
    private void UpdateCurrentWorkflow()
    {
      // Step controls come from the UI plugin container for the service's current workflow. A new
      // arrowed view model is built on each call instead of reusing the previous one.
      var controls =  PerseusApplication.ServiceContainer.GetService<IUIPluginContainer>().GetStepControls(this.workflowService.CurrentWorkflow);
      CurrentWorkflow = new WorkflowArrowedViewModel(this.workflowService.CurrentWorkflow, controls);
      // Workflows count as available only when the service allows a start and has at least one
      // workflow. An empty workflow list disables them even when starting is allowed.
      WorkflowsAvailable = workflowService.CanStartWorkflow && workflowService.GetWorkflows().Any();

      // Layer and global alignment workflows both need the workflow layer alignment tool (dragging
      // in their fine step) while they are in progress.
      ViewerControlViewModel.CurrentTool = workflowService.WorkflowInProgress && (workflowService.CurrentWorkflow is ILayerAlignmentWorkflow || workflowService.CurrentWorkflow is IGlobalAlignmentWorkflow) ? ViewerTool.AlignWorkflowLayer : ViewerTool.None;
    }
    #endregion

    private void MainWindowViewModel_HideRangeEdit(object sender, EventArgs e)
    {
      this.WindowVisibilityViewModel.RangeEditPanelVisibility = Visibility.Collapsed;
    }

    private void MainWindowViewModel_ShowRangeEdit(object sender, EventArgs e)
    {
      this.WindowVisibilityViewModel.RangeEditPanelVisibility = Visibility.Visible;
    }

    #region Event Handlers
    /// <summary>
    /// The selected channel becomes the current range edit view model, and the setter moves the
    /// IsSelected flag from the previous channel to this one.
    /// </summary>
    private void MultiChannelCorrelationViewModel_SelectedChannelChanged(object sender, EventArgs e)
    {
      CurrentRangeEditViewModel = MultiChannelCorrelationViewModel.SelectedChannel;
    }

    private void ViewModelBase_ShowMicroscopeControlsWindow(object sender, EventArgs e)
    {
    }

    private void ViewModelBase_HideMicroscopeControlsWindow(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Passes the new holder to the holder view models. The null check matters for
    /// HolderAlignmentViewModel, which exists only with an activated Hardware license.
    /// </summary>
    private void ProjectWatcher_HolderChanged(object sender, HolderChangedEventArgs e)
    {
      if (HolderAlignmentViewModel != null)
      {
        HolderAlignmentViewModel.SetHolder(e.Holder);
      }

      if (HolderLayerViewModel != null)
      {
        HolderLayerViewModel.SetHolder(e.Holder);
      }
    }

    /// <summary>
    /// Runs once the window has loaded. Invalid licenses are handled first and end the method,
    /// because each of those branches either closes or restarts. A valid start then shows the trial
    /// prompts, checks the system requirements, settles the data folder, announces startup and
    /// finally opens or requests a project.
    /// </summary>
    public void MainWindowLoaded()
    {
      bool dontAskForProjects = false;
      bool dontAskForProjectLocation = false;
      bool promptForLicense = true;
      // The first entry of GetCommandLineArgs is the executable path, which falls through to
      // default. Switches are matched after ToLower, so "-SilentLicense" counts the same as
      // "-silentlicense".
      foreach (string arg in Environment.GetCommandLineArgs())
      {
        switch (arg.ToLower())
        {
          case "-dontaskforprojectslocation":
            dontAskForProjectLocation = true;
            break;
          case "-dontaskforproject":
            dontAskForProjects = true;
            break;
          case "-silentlicense":
            promptForLicense = false;
            break;
          default:
            break;
        }
      }

      ViewerControlViewModel.ShowFullStage();

      // Every branch for an invalid license ends in the return below. The branches close through
      // RequestCloseApp, or restart after a trial starts. If StartTrial fails, it has already
      // published the close request, so nothing more happens here.
      if (!licenseService.IsValid)
      {
        if (licenseService.IsTrialLicense && licenseService.IsExpired)
        {
          DialogService.ShowMessage("Trial Expired",
            "Your trial license has expired." + Environment.NewLine + "Please contact a Northwind Instruments representative to purchase a full license to continue using this software.",
            ButtonPreset.Ok,
            DialogIcon.Warning);

          eventAggregator.PublishOnCurrentThread(new RequestCloseApp());
        }
        else if (!string.IsNullOrEmpty(licenseService.NotValidErrorMessage))
        {
          DialogService.ShowMessage("Invalid License", licenseService.NotValidErrorMessage, ButtonPreset.Close, DialogIcon.Warning);
          eventAggregator.PublishOnCurrentThread(new RequestCloseApp());
        }
        else if (licenseService.CanStartTrialLicense)
        {
          var title = "No license activated";
          var promptText = "No license is currently activated. Would you like to activate a free 90 day trial?";
          if (licenseService.IsBProtectedRestartRecommended)
          {
            promptText += "\n\nNote: If you have recently activated Maps license, please restart your computer, and then start Maps again.";
          }

          var response = DialogService.ShowMessage(title, promptText, ButtonPreset.YesNo, DialogIcon.Warning);
          if (response != Result.Yes)
          {
            eventAggregator.PublishOnCurrentThread(new RequestCloseApp());
            return;
          }

          // On success, the application quits and the view restarts it with
          // "-waitforotherprocess", so the new process can wait for this one to exit before it
          // reads the newly started trial.
          if (StartTrial())
          {
            PerseusApplication.Quit();
            OnRequestRestart(new RestartEventArgs("-waitforotherprocess"));
          }
        }
        else
        {
          DialogService.ShowMessage("No license activated",
            "No license is currently activated and the trial license is unavailable." + Environment.NewLine + "Please contact a Northwind Instruments representative to purchase a full license to continue using this software.",
            ButtonPreset.Ok,
            DialogIcon.Warning);
          eventAggregator.PublishOnCurrentThread(new RequestCloseApp());
        }

        return;
      }

      // With a valid license, users who are not internal and can still start a trial are prompted,
      // unless they postponed it with "Later". Activating the trial restarts Maps, and this method
      // returns before the remaining startup steps.
      if (!licenseService.IsInternal && licenseService.CanStartTrialLicense &&
          !configurationService.GetSettings<ILicensingBehaviorSettings>().TrialActivationPostponed)
      {
        if (PromptAndActivateTrialLicense())
        {
          PerseusApplication.Quit();
          OnRequestRestart(new RestartEventArgs("-waitforotherprocess"));
          return;
        }
      }
      else if (!licenseService.IsInternal && !licenseService.CanStartTrialLicense && licenseService.IsExpired &&
               !configurationService.GetSettings<ILicensingBehaviorSettings>().IsTrialExpirationDialogHidden)
      {
        var msg = DialogFactoryService.CreateSimpleMessageBoxDialog("Trial Expired",
                                                                    ButtonPreset.OkCancel,
                                                                    DialogIcon.Warning,
                                                                    "Your trial license has expired." + Environment.NewLine + "Please contact a Northwind Instruments representative to purchase a full license or continue with only basic features enabled.");

        msg.Buttons.Single(button => button.IsCancel).Text = "Do not show again";

        msg.ShowDialog();

        if (msg.Result == Result.Cancel)
        {
          configurationService.GetSettings<ILicensingBehaviorSettings>().IsTrialExpirationDialogHidden = true;
        }
      }

      UpdateProjectName();

      // If "-silentLicense" is passed to the CLI, we're running a quiet test session, 
      //so we don't want to see the trial prompt
      if (promptForLicense && licenseService.IsTrialLicense &&
         !configurationService.GetSettings<ILicensingBehaviorSettings>().IsTrialStatusDialogHidden)
      {
        // Same pattern as the expiry dialog. Cancel carries the "Do not show again" text and sets
        // IsTrialStatusDialogHidden.
        var msg = DialogFactoryService.CreateSimpleMessageBoxDialog("Trial License in Use",
                                                                      ButtonPreset.OkCancel,
                                                                      DialogIcon.Warning,
                                                                      $"Your trial license will expire on {licenseService.ExpiryDate}");

        msg.Buttons.Single(button => button.IsCancel).Text = "Do not show again";

        msg.ShowDialog();
        if (msg.Result == Result.Cancel)
        {
          configurationService.GetSettings<ILicensingBehaviorSettings>().IsTrialStatusDialogHidden = true;
        }
      }

      // Runs only on a valid start. It warns but never stops startup.
      CheckSystemRequirements();

      var projSettings = configurationService.GetSettings<IProjectSettings>();
      var currentDataDir = projSettings.ProjectDataFolder;

      bool dataDirEmpty = string.IsNullOrEmpty(currentDataDir);
      bool dataDirExists = !dataDirEmpty && Directory.Exists(currentDataDir);
      // Three cases are handled. An existing folder is kept without any prompt. An empty setting
      // goes straight to the folder picker. A folder that is set but missing first shows a
      // "Directory not found" message. The "-dontaskforprojectslocation" switch skips both dialogs
      // and uses the default folder.
      if (dataDirEmpty || !dataDirExists)
      { 
        if (dontAskForProjectLocation)
        { 
          projSettings.ProjectDataFolder = projSettings.DefaultProjectDataFolder;
        }
        else
        {
          if (!dataDirEmpty && !dataDirExists)
          {
            var msg = DialogFactoryService.CreateSimpleMessageBoxDialog("Directory not found",
                            "The default project data directory does not exist:\n " + currentDataDir + " \n\n Please select a new one.",
                            ButtonPreset.Ok, DialogIcon.Warning);

            msg.Buttons.Single(button => button.IsDefault).Text = "Select folder";

            msg.ShowDialog();
          }

          // Cancelling the picker also falls back to DefaultProjectDataFolder, so the setting
          // always leaves this block with a value.
          var dirResult = DialogService.PromptForDirectory(projSettings.ProjectDataFolder, "Choose a default project data directory where new projects will be created.", true, Environment.SpecialFolder.MyComputer);
          if (dirResult.Result == Result.Ok)
          {
            projSettings.ProjectDataFolder = dirResult.SelectedPath;
          }
          else
          {
            projSettings.ProjectDataFolder = projSettings.DefaultProjectDataFolder;
          }
        }
      }

      // Announces startup and marks the application started before a project is opened. A project
      // passed on the command line is therefore loaded into a fully started application.
      this.eventAggregator.PublishOnCurrentThread(new AppStartupCompleted());
      this.PerseusApplication.SetApplicationStarted();

      // prevent showing startup dialogs if a project has been passed to the app from command line
      if (!string.IsNullOrEmpty(projectFolderPath))
      {
        Log.Warning("Trying to import project " + projectFolderPath);
        ProjectHelperViewModel.LoadOrImport(projectFolderPath);
      }
      else if (!dontAskForProjects)
      {
        // "-dontaskforproject" suppresses only this request dialog. A project folder passed on the
        // command line is still opened.
        ProjectHelperViewModel.ShowProjectRequest();
      }

      Trace.Write("Maps successfully started");
    }

    /// <summary>
    /// Returns true only when the user chose Yes and the trial started, telling the caller to
    /// restart. No returns false and the prompt comes back at the next start. "Later" (Cancel) sets
    /// TrialActivationPostponed, which stops the startup prompt until StartTrial clears it.
    /// </summary>
    public bool PromptAndActivateTrialLicense()
    {
      var dlg = DialogFactoryService.CreateSimpleMessageBoxDialog("Trial license activation",
                                                                    "Only basic features are currently enabled. Would you like to activate a free 90 day trial to get the full experience?",
                                                                    ButtonPreset.Custom, DialogIcon.Question);
      dlg.AddCustomButton("Yes", dlg.YesCommand, true, false, true, "Activate the trial now.", "MapsUIMapsUIIdentifiersDialogYesButton");
      dlg.AddCustomButton("No", dlg.NoCommand, false, true, true, "Do not activate the trial now, ask again when Maps starts.", "MapsUIMapsUIIdentifiersDialogNoButton");
      dlg.AddCustomButton("Later", dlg.CancelCommand, false, false, true, "Do not ask again, activate the trial later when decided.", "MapsUIMapsUIIdentifiersDialogCancelButton");

      DialogService.ShowCustomDialog(dlg);
      var result = dlg.Result;

      // If StartTrial fails, it has already shown the error and published the close request, and
      // this method returns false.
      if (result == Result.Yes && StartTrial())
      {
        DialogService.ShowMessage("Trial license activated", "The trial license has been activated. The application must be restarted to enable the full features.", ButtonPreset.Ok, DialogIcon.Information);

        return true;
      }
      else if (result == Result.Cancel)
      {
        // The hint about the Help menu is shown only the first time the trial is postponed. After
        // that the flag is already set and "Later" passes silently.
        if (!configurationService.GetSettings<ILicensingBehaviorSettings>().TrialActivationPostponed)
        {
          DialogService.ShowMessage("Trial license activation", "You can activate the trial license at any time by clicking on the 'Activate trial license' in the 'Help' menu.", ButtonPreset.Ok, DialogIcon.Information);
          configurationService.GetSettings<ILicensingBehaviorSettings>().TrialActivationPostponed = true;
        }
      }

      return false;
    }

    /// <summary>
    /// Compares installed memory, maximum page file size and processor count with minimums from the
    /// app settings, and shows one dialog listing every shortfall. Any exception, such as an
    /// unparsable setting, is logged at info level and startup continues without the check.
    /// </summary>
    private void CheckSystemRequirements()
    {
      try
      {
        double minPhysicalMemoryGB, minPageFileSizeGB;
        int minProcessorCount;

        var formerCulture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture; ;

        try
        {
          // A missing setting gives null, which Convert turns into 0. A minimum of 0 can never be
          // undercut, so a missing setting turns that check off.
          minPhysicalMemoryGB = Convert.ToDouble(ConfigurationManager.AppSettings["MinPhysicalMemoryGB"]);
          minPageFileSizeGB = Convert.ToDouble(ConfigurationManager.AppSettings["MinPageFileSizeGB"]);
          minProcessorCount = Convert.ToInt32(ConfigurationManager.AppSettings["MinProcessorCount"]);
        }
        finally
        {
          Thread.CurrentThread.CurrentCulture = formerCulture;
        }

        double physicalMemoryGB = SystemInfo.GetPhysicalMemoryGB();
        double pageFileSizeMaxGB = SystemInfo.GetPagingFileSizeMaxGB();

        List<string> reasons = new List<string>();

        if (physicalMemoryGB < minPhysicalMemoryGB)
        {
          // The "##.#" format drops a trailing zero, so a minimum of 8 prints as "8" and 15.5
          // prints as "15.5".
          string reason = string.Format("The physical memory (RAM) is less than the recommended minimum of {0:##.#} GB.", minPhysicalMemoryGB);
          reasons.Add(reason);
          Log.Warning(reason);
        }

        // A NaN page file size skips the check. The 5 percent tolerance allows for rounding: with
        // a 16 GB minimum, the warning appears only below 15.2 GB.
        if (!double.IsNaN(pageFileSizeMaxGB) && (pageFileSizeMaxGB < minPageFileSizeGB * 0.95))
        {
          string reason = string.Format("The system page file max size is less than the recommended minimum of {0:##.#} GB.", minPageFileSizeGB);
          reasons.Add(reason);
          Log.Warning(reason);
        }

        if (Environment.ProcessorCount < minProcessorCount)
        {
          string reason = string.Format("The virtual processor count is less than the recommended minimum of {0}.", minProcessorCount);
          reasons.Add(reason);
          Log.Warning(reason);
        }

        // Display warning if necessary.
        if (reasons.Count > 0)
        {
          // Joins the reasons with line breaks, one per line, without a trailing break.
          string message = string.Empty;
          foreach (var reason in reasons)
          {
            if (message.Length > 0)
            {
              message += Environment.NewLine;
            }

            message += reason;
          }

          DialogService.ShowMessage("System Requirements", message, ButtonPreset.Ok, DialogIcon.Warning);
        }     
      }
      catch (Exception ex)
      {
        Log.Info(ex.Message);
      }
    }

    /// <summary>
    /// Clears TrialActivationPostponed only after the trial has started. On failure it shows the
    /// error, publishes a close request and returns false, so callers do not go on to restart.
    /// </summary>
    private bool StartTrial()
    {
      try
      {
        licenseService.StartTrialLicense();
        configurationService.GetSettings<ILicensingBehaviorSettings>().TrialActivationPostponed = false;
        return true;
      }
      catch (Exception ex)
      {
        Log.Error("Error while activating trial license.", ex);
        DialogService.ShowUnexpectedError("Error while activating trial license.\n\nIf you have recently activated Maps license, please restart your computer, and then start Maps again.", ex, true);
        eventAggregator.PublishOnCurrentThread(new RequestCloseApp());
        return false;
      }
    }

    /// <summary>
    /// The connection change can arrive on any thread, and Synchronize moves the dialog onto the
    /// UI. Choosing Restart starts RequestForRestartAsync on the thread pool and does not await it,
    /// so the wait for the job queues does not run inside this handler.
    /// </summary>
    private void MicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
    {
      Synchronize(() =>
      {
        MicroscopeConnected = this.PerseusApplication.ActiveMicroscopeManager != null && this.PerseusApplication.ActiveMicroscopeManager.IsConnected;
        // Prompt notifying the user that the microscope has been disconnected, with an option to restart.
        if (!MicroscopeConnected)
        {
          var dlg = DialogFactoryService.CreateSimpleMessageBoxDialog("Microscope disconnected",
                                                                      $"The microscope has been disconnected. Some of the application features will not work correctly until the application restart.{Environment.NewLine}{Environment.NewLine}Do you want to restart now?",
                                                                      ButtonPreset.Custom, DialogIcon.Warning);
          dlg.AddCustomButton("Restart", dlg.YesCommand, true, false, true, "Restart Maps application", "MapsUIMapsUIIdentifiersDialogYesButton");
          dlg.AddCustomButton("Cancel", dlg.CancelCommand, false, true, true, string.Empty, "MapsUIMapsUIIdentifiersDialogCancelButton");

          DialogService.ShowCustomDialog(dlg);

          if (dlg.Result == Result.Yes)
          {
            _ = Task.Run(RequestForRestartAsync);
          }
        }
      });
    }

    /// <summary>
    /// Stops the acquisition queue first. The processing queue is tried only if that succeeds, and
    /// the application quits only when both have stopped. Cancelling either wait leaves Maps
    /// running.
    /// </summary>
    public async Task RequestForStopAsync()
    {
      var isDirectorStopped = await StopJobQueue(this.PerseusApplication.AcquisitionJobDirector);

      if (isDirectorStopped)
      {
        isDirectorStopped = await StopJobQueue(this.PerseusApplication.ProcessingJobDirector);
      }

      if (isDirectorStopped)
      {
        this.PerseusApplication.Quit();
      }
    }

    /// <summary>
    /// Same sequence as RequestForStopAsync, followed by a restart. The restart is marshalled
    /// through the dispatcher service because this method runs on a thread-pool thread.
    /// </summary>
    private async Task RequestForRestartAsync()
    {
      var isDirectorStopped = await StopJobQueue(this.PerseusApplication.AcquisitionJobDirector);

      if (isDirectorStopped)
      {
        isDirectorStopped = await StopJobQueue(this.PerseusApplication.ProcessingJobDirector);
      }

      if (isDirectorStopped)
      {
        this.PerseusApplication.Quit();
        this.dispatcherService.BeginInvoke(() => OnRequestRestart(new RestartEventArgs("-waitforotherprocess")));
      }
    }

    /// <summary>
    /// Returns true when the director is idle, or once the job queue reports it is no longer busy.
    /// Returns false if the user cancels the waiting dialog first. The busy check reads the shared
    /// IJobQueueIsBusyService, not only this director's state.
    /// </summary>
    private async Task<bool> StopJobQueue(IJobDirector jobDirector)
    {
      bool canQuit = false; //variable that will contain result - can the app be closed 

      if (jobDirector.State != JobState.Idle)
      {
        using (IProgressDialogViewModel<IProgressContentViewModel> dialog = DialogService.ShowWaitingDialog("Waiting for the job queue to stop before restarting the Maps application.", "Waiting for restart..."))
        {
          dialog.IsModal = true;
          dialog.IsCancelVisible = true; // this is set on false inside of the DialogService.ShowWaitingDialog, but we need to allow users to cancel this process
          // We add event handler for catching the moment when jobQueue finishes the job

          void ExitWhenComplete(object o, EventArgs args)
          {
            if (!MapsServices.GetService<IJobQueueIsBusyService>().JobQueueIsBusy)
            {
              canQuit = true;
            }
          }
          // The handler is attached before the busy check, so a queue that finishes between the
          // check and Stop still sets canQuit.
          jobDirector.StateChanged += ExitWhenComplete;
          // if there is no running jobs, we can close app
          if (!MapsServices.GetService<IJobQueueIsBusyService>().JobQueueIsBusy)
          {
            canQuit = true;
          }
          // in any other case, we are trying to pause jobs and forcing to catch event triggered after pausing of jobs
          else
          {
            jobDirector.Stop();
          }
          // we are waiting either for finishing job event, or for the moment when user decided to close dialog window
          while (!canQuit && !dialog.CancellationToken.IsCancellationRequested)
          {
            await Task.Delay(250);
          }
          // after we recognize the event, we remove event handler and then execute action
          jobDirector.StateChanged -= ExitWhenComplete;

        }
      }
      else
      {
        canQuit = true;
      }
      return canQuit;
    }

    /// <summary>
    /// Reads the state again from the manager instead of from the event. A manager that has gone
    /// away counts as Disconnected, while the constructor uses Idle when none existed at startup.
    /// </summary>
    private void MicroscopeManager_ConnectionStateChanged(object sender, EventArgs e)
    {
      Asynchronize(() =>
      {
        if (PerseusApplication.ActiveMicroscopeManager != null)
        {
          MicroscopeConnectionState = this.PerseusApplication.ActiveMicroscopeManager.ConnectionState;
        }
        else
        {
          MicroscopeConnectionState = MicroscopeConnectionState.Disconnected;
        }
      });
    }

    private void ActionToolBoxViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // The reflection lookup resolves to the name "AnimationEnabled". Only that property is
      // copied into the main viewer and the tile alignment viewer.
      if (e.PropertyName.Equals(typeof(ActionToolBoxViewModel).GetProperty(nameof(ActionToolBoxViewModel.AnimationEnabled)).Name))
      {
        ViewerControlViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;
        TileAlignmentViewModel.ViewerViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;
      }
    }

    /// <summary>
    /// Reacts only to CurrentLayer. It passes the selected layer, or null when nothing is selected,
    /// to each dependent view model. The MIP view model gets null for a layer that is not a
    /// VisibleLayerBase.
    /// </summary>
    private void LayerControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName.Equals(nameof(LayerControlViewModel.CurrentLayer)))
      {
        ILayer currentLayer = null;

        if (LayerControlViewModel.CurrentLayer != null)
        {
          currentLayer = LayerControlViewModel.CurrentLayer.Layer;
        }

        GroupEditControlViewModel.CurrentLayer = currentLayer;
        ImageEditControlViewModel.CurrentLayer = currentLayer;
        ActionToolBoxViewModel.CurrentLayer = currentLayer;
        ViewerToolBoxViewModel.CurrentLayer = currentLayer;
        MultiChannelCorrelationViewModel.CurrentLayer = currentLayer;
        AnnotationViewModel.CurrentLayer = currentLayer;
        MeasurementViewModel.CurrentLayer = currentLayer;
        GridSquaresViewModel.CurrentLayer = currentLayer;
        ZStackBrowserViewModel.CurrentLayer = currentLayer;
        MipViewModel.SourceLayer = currentLayer as VisibleLayerBase;
        this.MainTabControlViewModel.CurrentLayer = currentLayer;

        UiLog.LogUiAction(e.PropertyName + "=" + currentLayer?.DisplayName, "Layer selection");
      }
    }

    /// <summary>
    /// Chooses the message in order. A JobExecutionException with a user-friendly text gives
    /// "Message:" followed by that text on a new line. A recognised connection failure in the inner
    /// exception gives a fixed reconnect text. Any other exception gives its message, plus the
    /// inner exception's message when there is one. No exception at all gives a generic text. Only
    /// the third case is logged here.
    /// </summary>
    private void JobDirector_Error(object sender, ErrorEventArgs e)
    {
      string message;
      string title = "Error encountered during job execution";

      var exception = e.GetException();
      if (exception is JobExecutionException jobExecEx && (jobExecEx.UserFriendlyMessage != null))
      {
        // TrimEnd('.') prevents a doubled period: "Stage move failed." becomes "Stage move
        // failed:" followed by the friendly text on the next line.
        message = jobExecEx.Message.TrimEnd('.') + ":\r\n" + jobExecEx.UserFriendlyMessage;
      }
      else if (exception?.InnerException != null && ((exception.InnerException is InvalidCastException || exception.InnerException is System.Runtime.InteropServices.COMException) && exception.InnerException.Message.Contains("Fdi.Velox.External.ExternalControl")))
      {
        message = "Connection lost with Velox, please restart Maps and Velox"; 
      }
      else if (exception != null)
      {
        message = exception.InnerException != null ? exception.Message.TrimEnd('.') + ":\r\n" + exception.InnerException.Message : exception.Message;
        Log.Error(title + ": " + message, exception);
      }
      else
      {
        message = "Unknown error encountered during job execution";
      }

      // The dialog is queued with Asynchronize, so the director raising the error is not held up
      // while the dialog is open.
      Asynchronize(() =>
      {
        DialogService.ShowMessage(title, message, ButtonPreset.Ok, DialogIcon.Error);
      });
    }

    private void JobDirector_Warning(object sender, WarningEventArgs e)
    {
      // For a warning "Low disk space" that asks to continue, the text becomes "Low disk space
      // \nDo you want to continue ?". Otherwise the second line is empty.
      string optionalMessage = e.AskToContinue ? "Do you want to continue ?" : string.Empty;
      var message = e.Warning + " \n" + optionalMessage;

      Synchronize(() =>
      {
        // Only a No answer sets CanContinue to false. Yes leaves the value the director supplied.
        // Warnings that do not ask get a plain OK dialog under a different title.
        if (e.AskToContinue && DialogService.ShowMessage("Warning", message, ButtonPreset.YesNo, DialogIcon.Warning) == Result.No)
        {
          e.CanContinue = false;
        }
        else if (!e.AskToContinue)
        {
          DialogService.ShowMessage("Warning during job execution", message, ButtonPreset.Ok, DialogIcon.Warning);
        }
      });
    }

    /// <summary>
    /// Saves the viewer's current field of view into the project, and OnCurrentProjectChanged
    /// centers on it the next time the project opens.
    /// </summary>
    private void ProjectManager_CurrentProjectWillBeSaved(object sender, CurrentProjectWillBeSavedEventArgs e)
    {
      e.CurrentProject.LastFovRectangle = ViewerControlViewModel.ActualFieldOfView;
    }

    private void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
    {
      // A project opened in the background is announced on the loading thread; the viewer, the holder views and the
      // prompts below need the UI thread.
      Synchronize(new Action(() => OnCurrentProjectChanged(e)));
    }

    /// <summary>
    /// Centers on the saved field of view, or on all data when none was saved or no project is
    /// open. For an open project, it offers to remove a holder that the online platform does not
    /// support, hands the holder to the holder view models and may suggest an alignment. A null
    /// project clears both holder view models.
    /// </summary>
    private void OnCurrentProjectChanged(CurrentProjectChangedEventArgs e)
    {
      UpdateProjectName();
      LayerGroupsViewModel.Refresh();

      var lastCenteringRectangle = e.CurrentProject?.LastFovRectangle;
      if (lastCenteringRectangle != null)
      {
        ViewerControlViewModel.CenterOn(lastCenteringRectangle);
      }
      else
      {
        ViewerControlViewModel.CenterOnAllData();
      }
      if (e.CurrentProject != null)
      {
        OverviewViewerControlViewModel.CenterOnAllData();
        var holderDefinition = e.CurrentProject.HolderDefinition;
        // Answering Yes replaces the holder with an empty definition, which drops its alignment
        // data. The holder passed to the view models below is read after this replacement.
        if (PerseusApplication.IsOnline && !holderDefinition.IsPluginSupported(ActiveMicroscopeManager.PluginGuid))
        {
          if (DialogService.ShowMessage(
            "Incompatible holder",
            "Project's holder (" + e.CurrentProject.HolderDefinition.Name + ") is not supported on current platform. Do you want to remove it from the project? (Removal deletes holder alignment data!)",
            ButtonPreset.YesNo, DialogIcon.Question) == Result.Yes)
          {
            e.CurrentProject.HolderDefinition = HolderDefinition.GetEmptyHolderDefinition();
          }
        }

        if (HolderAlignmentViewModel != null)
        {
          HolderAlignmentViewModel.SetHolder(e.CurrentProject.Holder);
        }

        HolderLayerViewModel.SetHolder(e.CurrentProject.Holder);
        CheckAndPromptForGlobalAlignment(e.CurrentProject);

      }
      else
      {
        if (HolderAlignmentViewModel != null)
        {
          HolderAlignmentViewModel.SetHolder(null);
        }

        HolderLayerViewModel.SetHolder(null);
      }
    }

    /// <summary>
    /// Recommends an alignment only when a previous platform is recorded, the application is online
    /// and the project history has more than one entry. A different platform GUID or a different
    /// machine name triggers the recommendation. The popup starts a global alignment, or a holder
    /// alignment when the project's holder is initialized and supports it.
    /// </summary>
    private void CheckAndPromptForGlobalAlignment(PerseusProject currentProject)
    {
      var previousAlignmentPluginGuid = currentProject.FindPreviousPlatform();
      var thisComputerPlatformGuid = ActiveMicroscopeManager.PluginGuid;
      string alignmentRequestedReason = null;
      bool recommendAlignment = false;

      if ( previousAlignmentPluginGuid!= Guid.Empty
          && PerseusApplication.IsOnline
          && currentProject.History.Count > 1)
      {
        // A project without a recorded machine gets "UNKNOWN". The comparison ignores case, so
        // such a project counts as aligned on another machine unless this machine is itself named
        // UNKNOWN.
        string previouslyAlignedOnComputerName = string.IsNullOrEmpty(currentProject.LastAlignedOn)
          ? "UNKNOWN"
          : currentProject.LastAlignedOn;

        bool projectWasAlignedOnThisComputer =
          (string.Compare(Environment.MachineName, previouslyAlignedOnComputerName, true) == 0);

        if ((previousAlignmentPluginGuid != thisComputerPlatformGuid)
            || (!projectWasAlignedOnThisComputer))
        {

          if (HolderAlignmentViewModel != null)
          {
            HolderAlignmentViewModel.QuickAlignToHolder(3, previousAlignmentPluginGuid, thisComputerPlatformGuid);
          }

          recommendAlignment = true;
          alignmentRequestedReason = "You may want to do a {1} before continuing.";
        }

        if (recommendAlignment)
        {
          string workflowTitle = "Project Alignment";
          Action actionToStartAlignment = () =>
          {
            workflowService.StartGlobalAlignment();
          };


          string holderAlignmentReason;
          if (currentProject.Holder != null && currentProject.Holder.Initialized && currentProject.Holder.GetAlignmentSupported(out holderAlignmentReason))
          {
            actionToStartAlignment = () =>
            {
              workflowService.StartHolderAlignment();
            };
            workflowTitle = "Holder Alignment";
          }

          // The template inserts only its {1} slot, so the popup text reads, for example, "You may
          // want to do a Holder Alignment before continuing."
          var alignmentReason = string.Format(alignmentRequestedReason, previouslyAlignedOnComputerName, workflowTitle);
          var notificationActionString = "Click to start Alignment";

          notificationPopupService.Show(workflowTitle, alignmentReason, notificationActionString, actionToStartAlignment);
        }
      }
    }

    private void ProjectManager_LoadBegin(object sender, Rendario.Applications.Perseus.Interfaces.ProjectLoadBeginEventArgs e)
    {
      this.loadDialog = DialogFactoryService.CreateProgressDialog("LoadingProject.Title", "LoadingProject.Prompt");
      // Cancelling the progress dialog calls the cancel handler supplied with the load event, if
      // there is one. Loading is stopped by the project service, not by this view model.
      this.loadDialog.CancellationToken.Register(() => e.CancelHandler?.Invoke(this, e));
      this.loadDialog.ShowDialog();
    }

    private void ProjectManager_LoadEnd(object sender, Rendario.Applications.Perseus.Interfaces.ProjectLoadEndEventArgs e)
    {
      // Closes the dialog and clears the field, so the next load builds a fresh dialog in
      // ProjectManager_LoadBegin.
      this.loadDialog.Close();
      this.loadDialog = null;
    }

    private void ProjectManager_LoadProgressChanged(object sender, Rendario.Applications.Perseus.Interfaces.ProjectLoadProgressChangedEventArgs e)
    {
      this.loadDialog.Content.UpdateProgress(e.ProgressPercentage);
    }

    private void ProjectManager_ProjectLoadCurrentActivityDescriptionChanged(object sender, Rendario.EventArgs<string> e)
    {
      this.loadDialog.Content.Description = e.Data;
    }

    private void ChangeWorkflowPanelVisibilityRequested(object sender, ChangePanelVisibilityEventArgs e)
    {
      // Only the left and right panels are handled. Any other requested panel is ignored.
      switch (e.RequestedPanel)
      {
        case RequestedPanel.LeftPanel:
          this.WindowVisibilityViewModel.MainControlsVisibility = e.Visible ? Visibility.Visible : Visibility.Collapsed;
          break;
        case RequestedPanel.RightPanel:
          this.WindowVisibilityViewModel.RightPanelVisibility = e.Visible ? Visibility.Visible : Visibility.Collapsed;
          break;
      }
    }

    /// <summary>
    /// Quiet saves show no dialog. Cancel is hidden because a save cannot be interrupted from here.
    /// </summary>
    private void ProjectManager_SaveBegin(object sender, CurrentProjectWillBeSavedEventArgs e)
    {
      if (!e.Quietly)
      {
        this.saveWorkDialog = DialogFactoryService.CreateProgressDialog("Please wait", "Saving project...");
        this.saveWorkDialog.IsCancelVisible = false;
        this.saveWorkDialog.ShowDialog();
      }
    }

    private void ProjectManager_SaveEnd(object sender, CurrentProjectHasBeenSavedEventArgs e)
    {
      if (!e.Quietly)
      {
        this.saveWorkDialog?.Close();
      }

      // A save can carry a new name (Project properties).
      UpdateProjectName();

      // Takes the project history screenshot through the main menu view model after the save, and
      // only when the save asks for one.
      if (e.ScreenshotToTake)
      {
        this.MainMenuViewModel.SaveProjectHistoryScreenShot();
      }
    }

    private void StitchManager_RegistrationSuccessiveErrors(object sender, EventArgs e)
    {
      DialogService.ShowMessage("Error",
        "There was a problem preparing the tiles for stitching. Restart the application to avoid further errors.",
         ButtonPreset.Ok, DialogIcon.Error);
    }

    /// <summary>
    /// The pyramid error may be raised off the UI thread, so Synchronize shows the dialog on the
    /// UI. The stitch error above shows its dialog directly.
    /// </summary>
    private void ImagePyramidManager_SuccessiveErrors(object sender, EventArgs e)
    {
      Synchronize(() =>
      {
        DialogService.ShowMessage("Error",
        "There was a problem updating image pyramids. Restart the application to avoid further errors.",
         ButtonPreset.Ok, DialogIcon.Error);
      });
    }
    #endregion

    /// <summary>
    /// With no current project, the previous ProjectName stays in place.
    /// </summary>
    private void UpdateProjectName()
    {
      if (this.projectService.CurrentProject != null)
      {
        ProjectName = this.projectService.CurrentProject.DisplayName;
      }
    }

    #region View Models
    public IPerseusApplication PerseusApplication { get; private set; }

    public JobQueueTabViewModel JobQueueTabViewModel { get; private set; }

    public JobQueueTabViewModel ProcessingJobQueueTabViewModel { get; private set; }

    public JobControlStatusViewModel JobControlStatusViewModel { get; private set; }

    public ProcessingJobCompleteNotificationViewModel ProcessingJobCompleteNotificationViewModel { get; private set; }

    public NotificationsTabViewModel NotificationsTabViewModel { get; private set; }

    public ProcessingManagerViewModel ProcessingManagerViewModel { get; private set; }

    public StitchViewModel StitchViewModel { get; private set; }

    public MainTabControlViewModel MainTabControlViewModel { get; private set; }

    public GroupEditControlViewModel GroupEditControlViewModel { get; private set; }

    public ImageEditControlViewModel ImageEditControlViewModel { get; private set; }

    public LayerControlViewModel LayerControlViewModel { get; private set; }

    public ImageImportViewModel ImageImportViewModel { get; private set; }

    public MainMenuViewModel MainMenuViewModel { get; private set; }

    public ViewerToolBoxViewModel ViewerToolBoxViewModel { get; private set; }

    public AboutViewModel AboutViewModel { get; private set; }

    public LicenseTermsViewModel LicenseTermsViewModel { get; private set; }

    public ActionToolBoxViewModel ActionToolBoxViewModel { get; private set; }

    public LayerActionPanelViewModel LayerActionPanelViewModel { get; private set; }

    public ViewerControlViewModel ViewerControlViewModel { get; private set; }

    public PresentationModeMenuItemViewModel PresentationModeViewModel { get; private set; }

    public OverviewViewerControlViewModel OverviewViewerControlViewModel { get; private set; }

    public ObservableCollection<object> PropertiesTabViewModels { get; private set; }

    public AnnotationViewModel AnnotationViewModel { get; private set; }

    public MeasurementViewModel MeasurementViewModel { get; private set; }

    public FontFormatTabViewModel FontFormatTabViewModel { get; private set; }

    public GridSquaresViewModel GridSquaresViewModel { get; private set; }

    public TileAlignmentViewModel TileAlignmentViewModel { get; private set; }

    public CoarseAlignmentViewModel CoarseAlignmentViewModel { get; private set; }

    public AlignViewModel AlignViewModel { get; set; }

    public HolderLayerViewModel HolderLayerViewModel { get; set; }

    public HolderAlignmentViewModel HolderAlignmentViewModel { get; private set; }

    public MultiChannelCorrelationViewModel MultiChannelCorrelationViewModel { get; set; }

    public LiveImagingViewModel LiveImagingViewModel { get; private set; }

    public FineAlignmentViewModel FineAlignmentViewModel { get; private set; }

    public DragAlignmentViewModel DragAlignmentViewModel { get; private set; }

    public LayerGroupsViewModel LayerGroupsViewModel { get; private set; }

    public ZStackBrowserViewModel ZStackBrowserViewModel { get; private set; }

    public WindowVisibilityViewModel WindowVisibilityViewModel { get; private set; }

    public StagePositionViewModel StagePositionViewModel { get; private set; }

    public ScanRotationViewModel ScanRotationViewModel { get; private set; }

    public MipViewModel MipViewModel { get; private set; }

    public CreateTileSetTemplateViewModel CreateTileSetTemplateViewModel { get; private set; }

    public GlobalFocalReferencePlaneStatusViewModel GlobalFocalReferencePlaneStatusViewModel { get; private set; }
    #endregion

    /// <summary>
    /// Null when no microscope manager is active. Callers in the constructor and the connection
    /// handlers check for that.
    /// </summary>
    private IMicroscopeManager ActiveMicroscopeManager => this.PerseusApplication.ActiveMicroscopeManager;

    #region Properties

    #region ViewModelBase Properties

    #region public object CurrentRangeEditViewModel
    /// <summary>
    /// Setting a new value clears IsSelected on the previous value if it was a channel correlation,
    /// and sets it on the new one. Other value types are stored without any flag change, and
    /// assigning the same value does nothing.
    /// </summary>
    public object CurrentRangeEditViewModel
    {
      get { return currentRangeEditViewModel; }
      set
      {
        if (currentRangeEditViewModel != value)
        {
          if (currentRangeEditViewModel != null && currentRangeEditViewModel is ChannelCorrelationViewModel)
          {
            (currentRangeEditViewModel as ChannelCorrelationViewModel).IsSelected = false;
          }
          currentRangeEditViewModel = value;
          if (currentRangeEditViewModel != null && currentRangeEditViewModel is ChannelCorrelationViewModel)
          {
            (currentRangeEditViewModel as ChannelCorrelationViewModel).IsSelected = true;
          }
          OnPropertyChanged(nameof(CurrentRangeEditViewModel));
        }
      }
    }
    #endregion

    /// <summary>
    /// Builds a new view model on every read, for the project that is current at that moment.
    /// Holding the result does not follow later project changes.
    /// </summary>
    public ProjectPropertiesViewModel ProjectPropertiesViewModel
    {
      get
      {
        return new ProjectPropertiesViewModel(PerseusApplication, projectService.CurrentProject);
      }
    }

    public JobTasksViewModel JobTasksViewModel
    {
      get
      {
        return jobTasksViewModel;
      }

      set
      {
        if (jobTasksViewModel != value)
        {
          jobTasksViewModel = value;
          OnPropertyChanged(nameof(this.JobTasksViewModel));
        }
      }
    }
    #endregion

    #region public string WindowTitle
    public string WindowTitle
    {
      get
      {
        return windowTitle;
      }
      // Raises a change on every assignment, even when the text is the same.
      private set
      {
        windowTitle = value;
        OnPropertyChanged(nameof(WindowTitle));
      }
    }
    #endregion

    #region public bool MicroscopeConnected
    public bool MicroscopeConnected
    {
      get
      {
        return microscopeConnected;
      }
      private set
      {
        microscopeConnected = value;
        OnPropertyChanged(nameof(MicroscopeConnected));
      }
    }
    #endregion

    #region public bool IsOfflineViewer

    /// <summary>
    /// False when the application or its info is null, because the null-conditional chain compares
    /// null with true.
    /// </summary>
    public bool IsOfflineViewer => this.PerseusApplication?.PerseusApplicationInfo?.IsOfflineViewer == true;

    #endregion

    #region public bool IsOfflinePluginOrOfflineViewer
    public bool IsOfflinePluginOrOfflineViewer
    {
      get
      {
        // Also true when the current platform is named "Offline", so an online build running the
        // offline plugin counts as well.
        return this.PerseusApplication?.PerseusApplicationInfo != null && (this.PerseusApplication.PerseusApplicationInfo.IsOfflineViewer || this.PerseusApplication.PerseusApplicationInfo.CurrentPlatform.Equals("Offline"));
      }
    }
    #endregion

    #region public MicroscopeConnectionState MicroscopeConnectionState
    public MicroscopeConnectionState MicroscopeConnectionState
    {
      get
      {
        return microscopeConnectionState;
      }
      set
      {
        if (microscopeConnectionState != value)
        {
          microscopeConnectionState = value;
          OnPropertyChanged(nameof(MicroscopeConnectionState));
        }
      }
    }
    #endregion

    #region public ObservableCollection<MicroscopeMessage> MicroscopeManagerStatusList
    private void mmStatusList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
      Asynchronize(UpdateMicroscopeManagerStatusList);
    }

    /// <summary>
    /// Clears and refills the copy instead of merging. Each change in the manager's list replaces
    /// the whole view list, and an absent manager leaves it empty.
    /// </summary>
    private void UpdateMicroscopeManagerStatusList()
    {
      microscopeManagerStatusList.Clear();
      if (this.PerseusApplication.ActiveMicroscopeManager != null)
      {
        foreach (MicroscopeMessage message in this.PerseusApplication.ActiveMicroscopeManager.StatusList)
        {
          microscopeManagerStatusList.Add(message);
        }
      }
    }

    public ObservableCollection<MicroscopeMessage> MicroscopeManagerStatusList => microscopeManagerStatusList;
    #endregion

    #region public IMapsCommand ShowHelpCommand

    public IMapsCommand ShowHelpCommand { get; }

    /// <summary>
    /// Re-reads the setting on each evaluation and caches it for ShowHelp. An empty or missing
    /// UserGuidePath disables the help command.
    /// </summary>
    private bool CanShowHelpCommandExecute()
    {
      userGuidePath = ConfigurationManager.AppSettings["UserGuidePath"];
      return !string.IsNullOrEmpty(userGuidePath);
    }

    private void ShowHelp()
    {
      // The guide path is taken relative to the application directory. Path.Combine returns an
      // absolute UserGuidePath unchanged.
      string userGuideFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, userGuidePath);
      if (File.Exists(userGuideFile))
      {
        // Errors while building or showing the help view are logged and shown as an unexpected
        // error. A missing file gets a plain message instead.
        try
        {
          var userHelpViewModel = new UserHelpViewModel(userGuideFile);
          OnRequestShowUserHelp(userHelpViewModel);
        }
        catch (Exception ex)
        {
          string message = "Failed to open user help.";
          Log.Error(message, ex);
          DialogService.ShowUnexpectedError(message, ex, true);
        }
      }
      else
      {
        DialogService.ShowMessage("User Help", "Failed to open user help, documentation not found.", ButtonPreset.Ok, DialogIcon.Error);
      }
    }
    #endregion

    #region public IMapsCommand DetachMicroscopeControlsCommand
    public IMapsCommand DetachMicroscopeControlsCommand { get; }

    private void DetachMicroscopeControls()
    {
      OnShowMicroscopeControlsWindow();
    }
    #endregion

    #region public IMapsCommand AttachMicroscopeControlsCommand

    public IMapsCommand AttachMicroscopeControlsCommand { get; }

    private void AttachMicroscopeControls()
    {
      OnHideMicroscopeControlsWindow();
    }
    #endregion

    public IMapsCommand ShowTemplatesCommand { get; }

    #region public bool AlignmentInProgress
    public bool AlignmentInProgress
    {
      get
      {
        return alignmentInProgress;
      }
      set
      {
        if (value != alignmentInProgress)
        {
          alignmentInProgress = value;
          OnPropertyChanged(nameof(AlignmentInProgress));
        }
      }
    }
    #endregion

    #region public bool HolderAlignmentInProgress
    public bool HolderAlignmentInProgress
    {
      get
      {
        return holderAlignmentInProgress;
      }
      set
      {
        if (value != holderAlignmentInProgress)
        {
          holderAlignmentInProgress = value;
          OnPropertyChanged(nameof(HolderAlignmentInProgress));
        }
      }
    }
    #endregion

    #region public bool ManualAdjustInProgress
    public bool ManualAdjustInProgress
    {
      get
      {
        return manualAdjustInProgress;
      }
      set
      {
        if (value != manualAdjustInProgress)
        {
          manualAdjustInProgress = value;
          OnPropertyChanged(nameof(ManualAdjustInProgress));
        }
      }
    }
    #endregion

    #region MainTabControlHeight

    public double MainTabControlHeight
    {
      get => mainTabControlHeight;

      set
      {
        if (!value.DoubleEqualsWithDelta(mainTabControlHeight))
        {
          mainTabControlHeight = value;
          OnPropertyChanged(nameof(MainTabControlHeight));
        }
      }
    }

    #endregion

    #region LayerControlHeight
    public double LayerControlHeight
    {
      get => layerControlHeight;

      set
      {
        if (!value.DoubleEqualsWithDelta(layerControlHeight))
        {
          layerControlHeight = value;
          OnPropertyChanged(nameof(LayerControlHeight));
        }
      }
    }
    #endregion

    #region public Point LastWindowPosition
    public Point LastWindowPosition
    {
      get { return lastWindowPosition; }
      set
      {
        if (lastWindowPosition != value)
        {
          lastWindowPosition = value;
          // Each change of position is written straight into the user interface settings, so the
          // last position is saved without an extra save step.
          configurationService.GetSettings<IUserInterfaceSettings>().LastWindowPosition = lastWindowPosition;
          OnPropertyChanged(nameof(LastWindowPosition));
        }
      }
    }
    #endregion

    #endregion

    #region IHandle Implementation

    /// <summary>
    /// Quits the application first, then disposes the acquisition job queue tab, and closes the
    /// window last through the view's callback.
    /// </summary>
    public void Handle(RequestCloseApp message)
    {
      PerseusApplication.Quit();
      JobQueueTabViewModel.Dispose();
      requestAppClose();
    }

    #endregion

    public string ProjectName
    {
      get { return projectName; }
      // Raises a change on every assignment. UpdateProjectName calls it on load and after each
      // save.
      private set { projectName = value; OnPropertyChanged(nameof(ProjectName)); }
    }

    #region Workflows

    public IMapsCommand StartWorkflowCommand { get; }

    public WorkflowViewModel CurrentWorkflow
    {
      get => currentWorkflow;
      set
      {
        if (currentWorkflow != value)
        {
          currentWorkflow = value;
          OnPropertyChanged(nameof(CurrentWorkflow));
        }
      }
    }

    public IMapsCommand QuitWorkflowCommand { get; }

    public bool WorkflowsAvailable
    {
      get => workflowsAvailable;

      // No equality check, so each call of UpdateCurrentWorkflow raises a notification.
      set
      {
        workflowsAvailable = value;
        OnPropertyChanged(nameof(WorkflowsAvailable));
      }
    }

    /// <summary>
    /// Opens the selection dialog and starts a workflow only when the user confirmed and picked
    /// one. Closing the dialog without confirming starts nothing.
    /// </summary>
    private void SelectWorkflow(object dialogParameter)
    {
      var viewModel = new WorkflowSelectionDialogViewModel(this.PerseusApplication);
      DialogService.ShowCustomContentDialog("SelectWorkflowDialog.Title", viewModel, true);

      // Check if the user OK'ed the dialog
      if (viewModel.StartWorkflow && viewModel.SelectedWorkflow != null)
      {
        workflowService.StartWorkflow(viewModel.SelectedWorkflow);
      }
    }

    private void QuitWorkflow()
    {
      workflowService.EndWorkflow(true);
    }

    public IMapsCommand ExpandWorkflowStepsCommand { get; }

    private void ExpandWorkflowSteppers()
    {
      this.workflowService.ExpandSteppers();
    }
    #endregion

    #region Dispose

    /// <summary>
    /// Unhooks the events attached in the constructor from the services, the microscope manager and
    /// the child view models, then disposes the multi-channel, Z-stack and layer control view
    /// models, and finally lets the base class finish its own disposal.
    /// </summary>
    protected override void OnDispose(bool disposing)
    {
      if (disposing)
      {
        AutoUpdateService.IsUpdateReadyChanged -= AutoUpdateService_IsUpdateReadyChanged;
        this.workflowService.WorkflowStarted -= WorkflowStarted;
        this.workflowService.WorkflowEnded -= WorkflowEnded;
        this.workflowService.ChangePanelVisibilityRequested -= ChangeWorkflowPanelVisibilityRequested;

        // The microscope events were attached only when a manager existed, so they are detached
        // under the same check.
        if (this.PerseusApplication.ActiveMicroscopeManager != null)
        {
          this.PerseusApplication.ActiveMicroscopeManager.IsConnectedChanged -= MicroscopeManager_IsConnectedChanged;
          this.PerseusApplication.ActiveMicroscopeManager.ConnectionStateChanged -= MicroscopeManager_ConnectionStateChanged;
          this.PerseusApplication.ActiveMicroscopeManager.StatusList.CollectionChanged -= mmStatusList_CollectionChanged;
        }

        ViewModelBase.HideMicroscopeControlsWindow -= ViewModelBase_HideMicroscopeControlsWindow;
        ViewModelBase.ShowMicroscopeControlsWindow -= ViewModelBase_ShowMicroscopeControlsWindow;

        LayerControlViewModel.PropertyChanged -= LayerControlViewModel_PropertyChanged;
        LayerControlViewModel.CenterViewRequested -= LayerControlViewModel_CenterViewRequested;
        LayerControlViewModel.RotateToRequested -= LayerControlViewModel_RotateToRequested;

        ActionToolBoxViewModel.PropertyChanged -= ActionToolBoxViewModel_PropertyChanged;
        ViewerToolBoxViewModel.ToolSelected -= ViewerToolBoxViewModel_ToolSelected;

          projectService.CurrentProjectChanged -= this.ProjectManager_CurrentProjectChanged;
          projectService.CurrentProjectWillBeSaved -= this.ProjectManager_CurrentProjectWillBeSaved;

        PerseusApplication.AcquisitionJobDirector.Error -= JobDirector_Error;
        PerseusApplication.AcquisitionJobDirector.Warning -= JobDirector_Warning;
        PerseusApplication.ProcessingJobDirector.Error -= JobDirector_Error;
        PerseusApplication.ProcessingJobDirector.Warning -= JobDirector_Warning;
        projectService.ProjectLoadBegin -= this.ProjectManager_LoadBegin;
        projectService.ProjectLoadEnd -= this.ProjectManager_LoadEnd;
        projectService.ProjectLoadProgressChanged -= this.ProjectManager_LoadProgressChanged;
        projectService.ProjectLoadCurrentActivityDescriptionChanged -= this.ProjectManager_ProjectLoadCurrentActivityDescriptionChanged;
          projectService.CurrentProjectWillBeSaved -= this.ProjectManager_SaveBegin;
          projectService.CurrentProjectHasBeenSaved -= this.ProjectManager_SaveEnd;
        PerseusApplication.StitchManager.RegistrationSuccessiveErrors -= StitchManager_RegistrationSuccessiveErrors;
        PerseusApplication.ImagePyramidManager.ImagePyramidSuccessiveErrors -= ImagePyramidManager_SuccessiveErrors;

        PerseusApplication.ProjectWatcher.HolderChanged -= ProjectWatcher_HolderChanged;
        MultiChannelCorrelationViewModel.SelectedChannelChanged -= MultiChannelCorrelationViewModel_SelectedChannelChanged;
        ViewModelBase.RequestShowImportProject -= MainWindowViewModel_RequestShowImportProject;
        ViewModelBase.ShowRangeEdit -= MainWindowViewModel_ShowRangeEdit;
        ViewModelBase.HideRangeEdit -= MainWindowViewModel_HideRangeEdit;

        MultiChannelCorrelationViewModel.Dispose();

        ZStackBrowserViewModel.Dispose();
        LayerControlViewModel.Dispose();

      }
      base.OnDispose(disposing);
    }
    #endregion
  }
}
