// Stand-in for the application core: Initialize creates the core's services, its plug-ins (a simulated microscope,
// connected unless the program runs as the offline viewer, and the offline plug-in) and its managers, and registers
// them with the service locator; Quit stops the job queues and releases the open project.
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Maps.Common.PerseusBase;
using Maps.Common.PerseusBase.Settings;
using Maps.Common.Services;
using Maps.Common.Services.Metadata;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Common.Services.ServiceContainer;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AutoUpdateService;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.NotificationPopupService;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.Plugins.ViewModels.Messaging;
using Maps.UsageTracking;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using WpfTranslationLibrary;

namespace Rendario.Applications.Perseus.App
{
    public class PerseusApplication : IPerseusApplication
    {
        private readonly bool startOfflineViewer;
        private readonly bool isLaunchedByUIAutomation;
        private MicroscopeManager microscopeManager;
        private ProjectService projectService;
        private ApplicationService applicationService;
        private IStitchManager stitchManager;

        public PerseusApplication(bool startOfflineViewer, bool isLaunchedByUIAutomation)
        {
            this.startOfflineViewer = startOfflineViewer;
            this.isLaunchedByUIAutomation = isLaunchedByUIAutomation;
        }

        public event EventHandler<RestartRequestEventArgs> RestartRequested;

        /// <summary>The folder of the user's settings, logs and projects.</summary>
        public static string DataFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Maps");

        public IServiceContainer ServiceContainer => MapsServices.Current;

        public IPluginContainer PluginContainer { get; private set; }

        public IPerseusApplicationInfo PerseusApplicationInfo { get; private set; }

        public IProjectWatcher ProjectWatcher { get; private set; }

        public IMicroscopeManager ActiveMicroscopeManager => microscopeManager;

        public IAcquisitionJobDirector AcquisitionJobDirector { get; private set; }

        public IProcessingJobDirector ProcessingJobDirector { get; private set; }

        public IImagePyramidManager ImagePyramidManager { get; private set; }

        public IImageAnalysisManager ImageAnalysisManager { get; private set; }

        /// <summary>Made when first asked for: its members name WPF types.</summary>
        public IStitchManager StitchManager => stitchManager ?? (stitchManager = new Rendario.Applications.Perseus.Project.StitchManager());

        public bool IsOnline => microscopeManager.IsConnected;

        public bool IsApplicationStarted { get; private set; }

        public void Initialize()
        {
            Version version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            Directory.CreateDirectory(DataFolder);
            var container = MapsServices.Current;

            container.RegisterService<IPerseusApplication>(this);
            container.RegisterService<ILoggingService>(new Maps.LoggingService.LoggingService(Path.Combine(DataFolder, "Logs")));
            container.RegisterService<IDispatcherService>(new DispatcherService());
            container.RegisterService<IEventAggregator>(new EventAggregator());
            var configuration = new ConfigurationService(Path.Combine(DataFolder, "Settings.xml"), version);
            // The stored language applies from the start.
            var translation = new TranslationViewModel { EditTranslationsEnabled = configuration.Settings.EditTranslationsEnabled, HotKeysEnabled = configuration.Settings.HotKeysEnabled };
            translation.SetLanguage(configuration.Settings.Language);
            container.RegisterService<ITranslationService>(translation);

            configuration.AddSettings(new HistogramSettings(configuration.Settings));
            container.RegisterService<IConfigurationService>(configuration);
            container.RegisterService<ILicenseService>(new LicenseService());
            container.RegisterService<IRevulyticsService>(new RevulyticsService());
            container.RegisterService<IDialogService>(new DialogService());
            container.RegisterService<IDialogFactoryService>(new DialogFactory());
            var jobQueueIsBusyService = new JobQueueIsBusyService();
            container.RegisterService<IJobQueueIsBusyService>(jobQueueIsBusyService);
            container.RegisterService<IGridDetectionService>(new GridDetectionService(guid => projectService.CurrentProject?.FindLayer(guid),
                pluginGuid => pluginGuid == microscopeManager?.PluginGuid));

            var holderManager = new HolderManager.HolderManager(HolderManager.HolderManager.ReadDefinitions(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Holders.xml")));
            container.RegisterService<IHolderManagerService>(holderManager);
            container.RegisterService<IHolderManager>(holderManager);
            container.RegisterService<IHolderDefinitonManager>(holderManager);

            // The simulated microscope is the current plug-in; the offline plug-in serves layers of plug-ins not loaded.
            microscopeManager = new MicroscopeManager();
            var liveImagingSource = new LiveImagingSource(microscopeManager);
            var offlinePluginGuid = Guid.Parse(ConfigurationManager.AppSettings["OfflinePluginGuid"]);
            var pluginContainer = new PluginContainer { CurrentPlugin = startOfflineViewer ? offlinePluginGuid : microscopeManager.PluginGuid };
            pluginContainer.AddPlugin(new Plugin(microscopeManager.PluginGuid, microscopeManager.MicroscopeModel, version,
                microscopeManager, liveImagingSource, new TileLayerManager(microscopeManager.PluginGuid), new TileSetTemplateManager()));
            // The offline viewer's current plug-in offers the microscope, not connected, and sizes templates: the viewer reads
            // them from there.
            pluginContainer.AddPlugin(new Plugin(offlinePluginGuid, "Offline", version, new TileLayerManager(offlinePluginGuid), new TileSetTemplateManager(), startOfflineViewer ? microscopeManager : null));
            PluginContainer = pluginContainer;
            container.RegisterService<IMicroscopeManager>(microscopeManager);
            container.RegisterService<IMicroscopeFocus>(microscopeManager);
            container.RegisterService<IScanRotation>(microscopeManager);
            container.RegisterService<ILiveImagingSource>(liveImagingSource);
            foreach (var tileLayerManager in pluginContainer.GetServices<ITileLayerManager>())
            {
                container.RegisterService(tileLayerManager);
            }
            // Once the plug-ins are loaded the simulated microscope connects, unless this is the offline viewer.
            if (!startOfflineViewer)
            {
                microscopeManager.Connect();
            }
            PerseusApplicationInfo = new PerseusApplicationInfo(startOfflineViewer, startOfflineViewer ? "Offline" : microscopeManager.MicroscopeModel, version);

            projectService = new ProjectService(configuration, holderManager, () => pluginContainer.CurrentPlugin);
            container.RegisterService<IProjectService>(projectService);
            ProjectWatcher = new ProjectWatcher(projectService);
            container.RegisterService<IProjectManagerService>(new ProjectManagerService(projectService));
            container.RegisterService<ILayoutService>(new LayoutService());
            var holderService = new HolderService(projectService, ProjectWatcher, microscopeManager);
            container.RegisterService<IHolderService>(holderService);
            container.RegisterService<IHolderServiceInternal>(holderService);
            applicationService = new ApplicationService(version, startOfflineViewer, DataFolder);
            projectService.CurrentProjectChanging += (s, e) => applicationService.OnCurrentProjectChanging();
            container.RegisterService<IApplicationService>(applicationService);

            AcquisitionJobDirector = new AcquisitionJobDirector();
            ProcessingJobDirector = new ProcessingJobDirector();
            // The queue is busy while either director runs or stops a job.
            EventHandler jobDirectorStateChanged = (s, e) =>
                jobQueueIsBusyService.JobQueueIsBusy = AcquisitionJobDirector.State != JobState.Idle || ProcessingJobDirector.State != JobState.Idle;
            AcquisitionJobDirector.StateChanged += jobDirectorStateChanged;
            ProcessingJobDirector.StateChanged += jobDirectorStateChanged;
            container.RegisterService<IStitchingService>(new StitchingService(projectService, configuration, ProcessingJobDirector));
            var imagePyramidManager = new PerseusImagePyramidManager(() => projectService.CurrentProject);
            ImagePyramidManager = imagePyramidManager;
            ImageAnalysisManager = new ImageAnalysisManager(guid => projectService.CurrentProject?.FindVisibleLayerByChannel(guid) == null ? null : container.GetService<IHistogramService>().GetOrCreateHistogram(guid) as Histogram);
            container.RegisterService<IImagePyramidManager>(imagePyramidManager);
            container.RegisterService<IJobTaskServiceHandler>(new JobTaskServiceHandler(ProcessingJobDirector));
            container.RegisterService<IProcessingManagerService>(new Rendario.Applications.Perseus.Plugin.Services.ProcessingManager(ProcessingJobDirector, () => projectService.CurrentProject));
            var tileLayerService = new TileLayerService(() => microscopeManager.CurrentMode, () => projectService.CurrentProject);
            // The simulated microscope's plug-in offers for each of its modes a single-plane template, the default, and a
            // z-stack template of five planes 1 µm apart.
            foreach (string mode in microscopeManager.GetAvailableModes())
            {
                tileLayerService.AddTemplate(new TileSetTemplate(new TileLayer { DisplayName = "Single plane", PluginGuid = microscopeManager.PluginGuid }, mode) { IsFactory = true, IsDefault = true });
                tileLayerService.AddTemplate(new TileSetTemplate(new TileLayer { DisplayName = "Z-stack", PluginGuid = microscopeManager.PluginGuid, Planes = 5,
                    FirstPlaneDistance = Rendario.Types.Length.FromMicrometers(-2), PlaneSpacing = Rendario.Types.Length.FromMicrometers(1) }, mode) { IsFactory = true });
            }
            container.RegisterService<ITileLayerService>(tileLayerService);
            container.RegisterService<ICoreLayersManagerService>(new CoreLayersManagerService(() => projectService.CurrentProject, container.GetService<ITileLayerService>(),
                () => pluginContainer.CurrentPlugin, microscopeManager, AcquisitionJobDirector));
            container.RegisterService<IDataImportService>(new DataImportService(() => projectService.CurrentProject));
            container.RegisterService<ILayerMergingService>(new LayerMergingService(() => projectService.CurrentProject));
            container.RegisterService<IRegistrationService>(new RegistrationService());

            container.RegisterService<ISelectionService>(new SelectionService(guid => projectService.CurrentProject?.FindLayer(guid), Adapters.CreateAdapter,
                layer => SetCurrentLayer(layer)));
            var selectionService = container.GetService<ISelectionService>();
            container.RegisterService((ISelectionServiceHandler)selectionService);
            container.RegisterService((ISelectionModeToggle)selectionService);
            container.RegisterService<ILayersManagerService>(new LayersManagerService(
                () => projectService.CurrentProject?.LayerGroups ?? Enumerable.Empty<ILayerGroup>(),
                Adapters.CreateAdapter,
                (name, parent) => AddLayerGroup(name, parent),
                (layerGuid, channelGuid) => RemoveChannel(layerGuid, channelGuid), ProjectWatcher));
            container.RegisterService<ILayerExportService>(new LayerExportService(projectService));
            container.RegisterService<IWorkflowService>(new WorkflowService(() => pluginContainer.GetServices<Maps.Plugins.Interfaces.Workflow.IWorkflow>(),
                () => pluginContainer.CurrentPlugin, projectService));
            var uiPluginContainer = new UIPluginContainer();
            container.RegisterService<IUIPluginContainer>(uiPluginContainer);
            container.RegisterService<IUIPopulationService>(uiPluginContainer);
            // The simulated microscope's plug-in offers a control for the layer action toolbar.
            uiPluginContainer.AddControl(typeof(ILayerActionToolbarControl), () => new LayerActionToolbarControl(microscopeManager.PluginGuid, microscopeManager.MicroscopeModel));
            container.RegisterService<ILayerLockService>(new LayerLockService());
            container.RegisterService<ISystemLockService>(new SystemLockService());
            container.RegisterService<IFocalReferencePlaneService>(new FocalReferencePlaneService());
            container.RegisterService<IViewerService>(new ViewerService());
            container.RegisterService<IViewerInteractionService>(new ViewerInteractionService());
            container.RegisterService<IViewerObjectsService>(new ViewerObjectsService());
            container.RegisterService<IViewerSuspendService>(new ViewerSuspendService());
            // The simulated microscope's plug-in lets the planes of its z-stacks be cleared.
            container.RegisterService<IZStackBrowserService>(new ZStackBrowserService { ResetPlaneActivated = true });
            container.RegisterService<ILayerActionPanelService>(new LayerActionPanelService(projectService, container.GetService<ILayersManagerService>()));
            container.RegisterService<IAnalyticsService>(new UsageAnalyticsService());
            container.RegisterService<IJobControlPostAcquisitionContainerService>(new JobControlPostAcquisitionContainerService());
            container.RegisterService<IJobControlTimeEstimationContainerService>(new JobControlTimeEstimationContainerService());
            container.RegisterService<IAutoUpdateService>(new AutoUpdater(ConfigurationManager.AppSettings["AutoUpdateFolder"], version));
            var notifications = new NotificationList();
            container.RegisterService<INotificationsService>(notifications);
            // Each job queue notes its finished, failed and warning jobs.
            foreach (var (jobDirector, pipeline) in new[] { ((IJobDirector)AcquisitionJobDirector, new NotificationPipeline("Acquisition")), (ProcessingJobDirector, new NotificationPipeline("Processing")) })
            {
                jobDirector.JobCompleted += (s, e) => notifications.Add(new NotificationEntry(NotificationEntryType.Message, e.Job.DisplayName + " completed", pipeline));
                jobDirector.Error += (s, e) => notifications.Add(new NotificationEntry(NotificationEntryType.Error, e.GetException().Message, pipeline));
                jobDirector.Warning += (s, e) => notifications.Add(new NotificationEntry(NotificationEntryType.Warning, e.Warning, pipeline));
            }
            container.RegisterService<INotificationPopupService>(new NotificationPopupList());
            container.RegisterService<ILookupTableService>(new LookupTableService());
            container.RegisterService<IBugReportService>(new BugReportService(Path.Combine(DataFolder, "Logs"), Path.Combine(DataFolder, "BugReports")));
            container.RegisterService<IFeatureFlagsService>(new FeatureFlagsService(new FeatureFlag[0]));
            container.RegisterService<IHistogramService>(new HistogramService(guid => ChannelHistogram(imagePyramidManager, guid)));
            container.RegisterService<IImageDataService>(new ImageDataService(projectService, imagePyramidManager));
            container.RegisterService<IMetadataService>(new MetadataService(guid => LayerFolder(guid)));
        }

        public void SetApplicationStarted()
        {
            IsApplicationStarted = true;
        }

        public void Quit()
        {
            AcquisitionJobDirector?.Stop();
            ProcessingJobDirector?.Stop();
            applicationService?.OnClosing();
            projectService?.Dispose();
        }

        private ILayerGroup AddLayerGroup(string name, ILayerGroup parent)
        {
            var project = projectService.CurrentProject;
            var group = new LayerGroup { DisplayName = project.GetUniqueLayerName(parent, name) };
            if (parent == null)
            {
                project.LayerGroups.Add(group);
            }
            else
            {
                parent.Layers.Add(group);
            }
            return group;
        }

        private void SetCurrentLayer(ILayer layer)
        {
            if (projectService.CurrentProject != null)
            {
                projectService.CurrentProject.CurrentLayer = layer;
            }
        }

        private void RemoveChannel(Guid layerGuid, Guid channelGuid)
        {
            var channels = (projectService.CurrentProject?.FindLayer(layerGuid) as IMultiChannelVisibleLayer)?.ChannelDefinitions;
            var channel = channels?.FirstOrDefault(c => c.Guid == channelGuid);
            if (channel != null)
            {
                channels.Remove(channel);
            }
        }

        /// <summary>
        /// The histogram of a channel, counted from the colour component of its layer's image that it shows, or for a
        /// tile set from the channel's acquired tile frames (each read at most ReadSize pixels wide and high).
        /// </summary>
        private Histogram ChannelHistogram(PerseusImagePyramidManager imagePyramidManager, Guid channelGuid)
        {
            var calculator = new ImageHistogramCalculator();
            var layer = projectService.CurrentProject?.FindVisibleLayerByChannel(channelGuid) as IMultiChannelVisibleLayer;
            if (layer is TileLayer tileLayer)
            {
                int channel = tileLayer.ChannelDefinitions.IndexOf(tileLayer.ChannelDefinitions.First(c => c.Guid == channelGuid));
                foreach (TileData tile in tileLayer.Tiles)
                {
                    foreach (var frame in tile.ImageFilenames.Where(f => f.Key.Channel == channel).ToList())
                    {
                        string path = tileLayer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, frame.Value);
                        if (File.Exists(path))
                        {
                            using (var image = Image.FromFile(path))
                            using (var pixels = new Bitmap(image, PerseusImagePyramidManager.Reduced(image.Size)))
                            {
                                calculator.AddBitmap(pixels, null);
                            }
                        }
                    }
                }
                return calculator.Histogram;
            }
            using (var image = layer == null ? null : imagePyramidManager.ReadImage(layer.Guid))
            {
                if (image != null)
                {
                    layer.ChannelDefinitions.First(c => c.Guid == channelGuid).Metadata.TryGetValue(ImageHistogramCalculator.ComponentKey, out string component);
                    calculator.AddBitmap(image, component);
                }
            }
            return calculator.Histogram;
        }

        private string LayerFolder(Guid layerGuid)
        {
            var project = projectService.CurrentProject;
            var layer = project?.FindLayer(layerGuid);
            return layer == null ? null : Path.Combine(project.FileSystemLocation, layer.ProjectFileSystemPath);
        }
    }
}
