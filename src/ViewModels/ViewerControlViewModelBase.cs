/*
 * Backs a map viewer control. It holds the viewer's bindable state, such as field of view, stage
 * position and limits, rotation, current tool, fonts and alignment points, and turns viewer
 * gestures into project changes: new tile layers, annotations, measurements, stitching requests
 * and image exports. The constructor takes its services from the application, wires handlers to
 * the microscope, project watcher, viewer, selection and settings services, and OnDispose removes
 * each of those handlers again. Project and image events either set DataIsDirty, which asks for a
 * redraw, or call the abstract UpdateData, which asks a subclass to rebuild Data. The geometry
 * helpers combine each layer's aggregated transform with the stage and viewer rotations to build
 * view rectangles, pyramid pixel selections and tile row/column ranges.
 */
#region Includes
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Common.Various;
using Maps.Licensing.Interfaces;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using System.Windows.Controls;
using System.Linq.Expressions;
using Angle = Rendario.Types.Angle;
using AngleUnit = Rendario.Types.AngleUnit;
using Length = Rendario.Types.Length;
using Position = Rendario.Applications.SAL.Position;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;
using FontFamily = System.Drawing.FontFamily;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;
using IVisibleLayer = Rendario.Applications.Perseus.Project.IVisibleLayer;
using ILayerGroup = Rendario.Applications.Perseus.Project.ILayerGroup;
using Decimal = Maps.Common.Types.Decimal;
#endregion

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Abstract base for viewer view models. A subclass supplies UpdateData and may override
    /// SetFov, UpdateState, DoubleClick, CurrentLayer, AreaSelection and
    /// ViewerServiceCurrentFovChanged to change how the view reacts. Most property setters raise
    /// change notification only when the value really differs, so bindings get one event per
    /// change; CurrentFieldOfView, DerotatedActualFieldOfView and AreaSelection notify on every
    /// assignment.
    /// </summary>
    public abstract class ViewerControlViewModelBase : ViewModelBase
    {
        #region Data Members

        /// <summary>
        /// Resolved once in the constructor from the plugin container. Its sparse tile set support
        /// decides AddNonSquareTilesEnabled, and its change event re-runs UpdateState.
        /// </summary>
        private readonly IMicroscopeManager microscopeManager;
        private readonly IProjectWatcher projectWatcher;

        /// <summary>
        /// Source of all other services here. The active microscope manager is read from it at each
        /// use rather than cached, so every use checks it for null.
        /// </summary>
        protected readonly IPerseusApplication PerseusApplication;
        private readonly ISystemLockService systemLockService;
        protected readonly ISelectionServiceHandler SelectionServiceHandler;
        /// <summary>
        /// Kept in step with currentTileLayerLimits by the CurrentTileLayer setter. Every
        /// assignment recomputes the limits that DragResizeTileSet uses to clamp rows, columns and
        /// tile count.
        /// </summary>
        private TileLayer currentTileLayer;
        private ITileLayerLimits currentTileLayerLimits;
        private readonly InputsSettings inputSettings;
        private readonly ICoreLayersManagerService coreLayersManagerService;
        private readonly ILayersManagerService layersManagerService;
        private readonly IConfigurationService configurationService;
        private readonly IViewerInteractionService viewerInteractionService;
        /// <summary>
        /// Tool that annotation, measurement and tile creation return to when they finish, and that
        /// a reset request from the interaction service selects.
        /// </summary>
        private readonly ViewerTool defaultToolMode;

        /// <summary>
        /// Filled lazily by the LicenseService property on first access.
        /// </summary>
        private ILicenseService licenseService;

        private ILayer currentLayer;
        private bool saveSelectedImageRawEnabled;
        private bool stitchSelectionEnabled;
        private bool stitchSelectionVisible;
        private AreaSelectionEventArgs areaSelection;
        private bool addAreaOfInterestEnabled;
        private bool addTileEnabled;
        private bool addNonSquareTileEnabled;
        private IImagePyramidProvider imagePyramidProvider;
        private Position currentStagePosition;
        private Angle minViewerRotation;
        private Angle maxViewerRotation;
        /// <summary>
        /// Null when the active microscope reports no stage limits. ShowFullStage then falls back
        /// to the diameter or the data, and MakeValidFov falls back to a fixed 1000 µm size.
        /// </summary>
        private Limits<Position>? stageLimits;
        private Length stageDiameter;
        /// <summary>
        /// While true, each CurrentTool change tells the interaction service to cancel the running
        /// interaction. ResetToolToDefault clears it for one assignment, so finishing an area
        /// selection does not cancel itself.
        /// </summary>
        private bool sendInteractionCancellation = true;
        private System.Windows.Media.Color cursorColor;
        private InputsProfil currentInputProfil;
        private int fontSize;
        private FontFamily fontFamily;
        private bool boldText;
        private bool italicText;
        private Maps.Common.Services.ServiceContainer.IServiceContainer serviceContainer;
        private IPluginContainer pluginContainer;
        private PerseusProject dataProject;
        private IList<ILayer> data;
        /// <summary>
        /// Set by the project, pyramid and outline handlers to ask the view for a redraw without
        /// rebuilding Data.
        /// </summary>
        private bool dataIsDirty;
        private int dirtyDataCounter;
        private bool animationEnabled;

        /// <summary>
        /// Called when the project is replaced and when layers are added, removed or moved. A
        /// subclass rebuilds Data and DataProject here.
        /// </summary>
        protected abstract void UpdateData();
        

        /// <summary>
        /// The view rectangles start as empty FovRectangle instances, so bindings don't see null
        /// before the microscope or viewer reports a field of view.
        /// </summary>
        private IFovRectangle microscopeFieldOfView = new FovRectangle();
        private IFovRectangle currentFieldOfView = new FovRectangle();
        private FovRectangle actualFieldOfView = new FovRectangle();
        private FovRectangle derotatedActualFieldOfView = new FovRectangle();
        /// <summary>
        /// Protected so subclasses can seed it. The ViewerRotation setter compares against it with
        /// a 0.01 degree tolerance before accepting a new angle.
        /// </summary>
        protected Angle viewerRotation = Angle.Empty;
        private AlignmentMode alignmentMode;
        private bool alignmentEnabled;
        private bool alignmentPoint1Enabled;
        private bool alignmentPoint2Enabled;
        private bool alignmentPoint3Enabled;
        private Point alignmentPoint1;
        private Point alignmentPoint2;
        private Point alignmentPoint3;
        private ViewerTool currentTool;
        /// <summary>
        /// Raised when the ruler or the angle tool is chosen again while it is already active. This
        /// gives the view a changing value it can react to even though CurrentTool did not change.
        /// </summary>
        private int rulerClearCounter;
        private int angleMeasurementClearCounter;
        #endregion

        #region Service Accesors
        /// <summary>
        /// Resolved on each access from the global service locator. The constructor and OnDispose
        /// subscribe to and unsubscribe from the instance registered at that moment.
        /// </summary>
        protected IViewerService ViewerService => MapsServices.GetService<IViewerService>();

        protected IViewerObjectsService ViewerObjectsService => MapsServices.GetService<IViewerObjectsService>();

        protected IProjectService ProjectService => MapsServices.GetService<IProjectService>();

        /// <summary>
        /// Looked up on each access from the plugin container. It can be null when no plugin offers
        /// a tile layer manager, so every use here checks for null.
        /// </summary>
        private ITileLayerManager tileLayerManager => PerseusApplication.PluginContainer.GetCurrentService<ITileLayerManager>();
        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Order matters here. viewerInteractionService is read before CurrentLayer is set, because
        /// that setter can change CurrentTool, which notifies the interaction service.
        /// inputSettings is loaded before UpdateCurrentInputProfil reads it. The licence flags and
        /// UpdateAddTiles run last, after the selection handler, tile layer manager and project
        /// services are known.
        /// </summary>
        protected ViewerControlViewModelBase(IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
        {
            Root = mainViewModel;

            PerseusApplication = perseusApplication;
            systemLockService = perseusApplication.ServiceContainer.GetService<ISystemLockService>();
            SelectionServiceHandler = perseusApplication.ServiceContainer.GetService<ISelectionServiceHandler>();
            viewerInteractionService = perseusApplication.ServiceContainer.GetService<IViewerInteractionService>();
            coreLayersManagerService = perseusApplication.ServiceContainer.GetService<ICoreLayersManagerService>();
            layersManagerService = perseusApplication.ServiceContainer.GetService<ILayersManagerService>();
            configurationService = MapsServices.GetService<IConfigurationService>();

            microscopeManager = perseusApplication.PluginContainer.GetCurrentService<IMicroscopeManager>();
            // Sparse support decides whether non-square tile sets can be added, so a change
            // re-runs UpdateState and, through it, UpdateAddTiles.
            microscopeManager.SparseTileSetsSupportChanged += MicroscopeManager_SparseTileSetsSupportChanged;

            if (tileLayerManager != null)
            {
                tileLayerManager.CanCreateTilesetChanged += TileLayerManager_CanCreateTilesetChanged;
            }

            PluginContainer = perseusApplication.PluginContainer;

            // Starts with no limits. UpdateStageGeometry below fills them in when the active
            // microscope exposes stage geometry.
            StageLimits = null;

            SelectionServiceHandler.CurrentLayerChanged += SelectionServiceHandler_CurrentLayerChanged;
            // Takes over the layer that was selected before this view model existed. Later
            // selections arrive through the handler subscribed on the line above.
            CurrentLayer = SelectionServiceHandler.CurrentLayer;

            // Commands are built before anything can set AreaSelection, whose setter raises
            // CanExecuteChanged on the save and stitch commands. Double-click is guarded by
            // CanDoubleClick. Saving needs a current selection, and stitching needs
            // CanStitchSelectionCommandExecute to pass.
            DoubleClickCommand = new MapsCommand(param => DoubleClick((PointD)param), () => CanDoubleClick, "DoubleClickCommand");
            NewTileSetCommand = new MapsCommand(NewTileSetCommandExecute, "NewTileSetCommand");
            ResizeTileSetCommand = new MapsCommand(param => DragResizeTileSet((ResizeTileLayerEventArgs)param), "ResizeTileSetCommand");
            NewAnnotationCommand = new MapsCommand(param => NewAnnotation((AnnotationDrawnEventArgs)param), "NewAnnotationCommand");
            NewMeasurementCommand = new MapsCommand(param => NewMeasurement((MeasurementDrawnEventArgs)param), "NewMeasurementCommand");
            StraightViewCommand = new MapsCommand(_ => RotateView(0), "StraightViewCommand");
            SaveSelectedImageRawCommand = new MapsCommand(_ => SaveSelectedImageRaw(AreaSelection), () => AreaSelection != null, "SaveSelectedImageRawCommand");
            GetSelectedImageAreaCommand = new MapsCommand(_ => GetImageFromSelectedArea(AreaSelection), "GetSelectedImageAreaCommand");
            AreaSelectionDoneCommand = new MapsCommand(_ => ResetToolToDefault(), "AreaSelectionDoneCommand");
            StitchSelectionCommand = new MapsCommand(_ => StitchSelection(AreaSelection), CanStitchSelectionCommandExecute, "StitchSelectionCommand");
            AddAreaOfInterestCommand = new MapsCommand(_ => AddAreaOfInterest(AreaSelection), "AddAreaOfInterestCommand");
            ZoomToSelectionCommand = new MapsCommand(_ => ZoomToSelection(AreaSelection), "ZoomToSelectionCommand");
            AddTilesCommand = new MapsCommand(_ => AddTiles(AreaSelection), "AddTilesCommand");

            // Each interaction request switches CurrentTool to the tool that can deliver it. For
            // example, an area selection request selects GetStageRegion, and a reset request
            // selects defaultToolMode.
            viewerInteractionService.AreaSelectionRequested += ViewerInteractionService_AreaSelectionRequested;
            viewerInteractionService.FreeHandLineRequested += ViewerInteractionService_FreeHandLineRequested;
            viewerInteractionService.LineSelectRequested += ViewerInteractionService_LineSelectRequested;
            viewerInteractionService.ResetToDefaultControlRequested += ViewerInteractionService_ResetToDefaultControlRequested;
            viewerInteractionService.StagePointRequested += ViewerInteractionService_StagePointRequested;

            ViewerService.CurrentFovChanged += ViewerService_CurrentFovChanged;
            ViewerService.AreaSelectionMade += ViewerService_AreaSelectionMade;

            // Without an active microscope, the stage position is a default Position, the
            // microscope FOV keeps its empty start value, and no stage or HFW events are
            // subscribed.
            if (perseusApplication.ActiveMicroscopeManager != null)
            {
                // Converted to the SAL position type that the rest of this class works with.
                CurrentStagePosition = perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.ToSal();
                MicroscopeFieldOfView = perseusApplication.ActiveMicroscopeManager.CurrentFov;

                perseusApplication.ActiveMicroscopeManager.CurrentStagePositionChanged += MicroscopeManager_CurrentStagePositionChanged;
                perseusApplication.ActiveMicroscopeManager.HfwChanged += MicroscopeManager_HfwChanged;

                // Only microscope managers that implement IStageGeometry provide limits and a
                // diameter. UpdateStageGeometry also resets the view through ShowFullStage, which
                // runs before any project data is loaded.
                if (perseusApplication.ActiveMicroscopeManager is IStageGeometry geometry)
                {
                    geometry.StageGeometryChanged += geometry_StageGeometryChanged;
                    UpdateStageGeometry();
                }
            }
            else
            {
                CurrentStagePosition = new Position();
            }

            // Adding, removing or moving a layer rebuilds the data through UpdateData. Changes
            // inside existing layers only mark DataIsDirty, so the view redraws without a rebuild.
            projectWatcher = perseusApplication.ProjectWatcher;
            projectWatcher.ProjectChanged += projectWatcher_ProjectChanged;
            projectWatcher.LayerAdded += projectWatcher_ProjectDataChanged;
            projectWatcher.LayerRemoved += projectWatcher_ProjectDataChanged;
            projectWatcher.LayerMoved += projectWatcher_ProjectDataChanged;
            projectWatcher.TileLayerChanged += projectWatcher_SomethingChanged;
            projectWatcher.AnnotationLayerChanged += projectWatcher_SomethingChanged;
            projectWatcher.MeasurementLayerChanged += projectWatcher_SomethingChanged;
            projectWatcher.TileChanged += projectWatcher_SomethingChanged;
            projectWatcher.PreviewLayerChanged += projectWatcher_SomethingChanged;
            projectWatcher.GroupPropertyChanged += projectWatcher_GroupPropertyChanged;
            projectWatcher.ImagePyramidLayerChanged += projectWatcher_SomethingChanged;
            projectWatcher.ImageLayerChanged += projectWatcher_SomethingChanged;
            projectWatcher.LargeImageLayerChanged += projectWatcher_SomethingChanged;
            projectWatcher.HolderLayerChanged += projectWatcher_SomethingChanged;
            projectWatcher.HolderFiducialChanged += projectWatcher_SomethingChanged;

            // The provider is the application's pyramid manager, and its image change events mark
            // the data dirty.
            ImagePyramidProvider = PerseusApplication.ImagePyramidManager;
            imagePyramidProvider.ImageChanged += ImagePyramidProvider_ImageChanged;

            // Loaded before the settings block below, because UpdateCurrentInputProfil looks up
            // the configured profile index in it.
            inputSettings = InputsHelper.GetInputsSettings();

            // Without a configuration service, cursor color, font and input profile keep their
            // default values and are never updated.
            if (configurationService != null)
            {
                configurationService.GetSettings<IViewerSettings>().PropertyChanged += ViewerSettings_PropertyChanged;
                CursorColor = configurationService.GetSettings<IViewerSettings>().CursorColor;

                configurationService.GetSettings<IViewerFontSettings>().PropertyChanged += ViewerFontSettings_PropertyChange;
                FontSize = configurationService.GetSettings<IViewerFontSettings>().FontSize;
                FontFamily = new FontFamily(configurationService.GetSettings<IViewerFontSettings>().FontFamily);
                BoldText = configurationService.GetSettings<IViewerFontSettings>().BoldText;
                ItalicText = configurationService.GetSettings<IViewerFontSettings>().ItalicText;
                UpdateCurrentInputProfil();
            }

            // Every tile layer manager plugin is subscribed, not only the current one, so an
            // outline color change in any of them causes a redraw.
            foreach (ITileLayerManager plugin in perseusApplication.PluginContainer.GetServices<ITileLayerManager>())
            {
                plugin.OutlineColorChanged += pluginTileLayerManager_OutlineColorChanged;
            }

            // The viewer drawing licence enables areas of interest, the image save licence enables
            // raw save, and the stitching licence enables stitch selection. These three flags are
            // read only here.
            AddAreaOfInterestEnabled = LicenseService.GetLicense(LicenseOptionName.ViewerDrawing).IsActivated;
            SaveSelectedImageRawEnabled = LicenseService.GetLicense(LicenseOptionName.ViewerImageSave).IsActivated;
            StitchSelectionEnabled = LicenseService.GetLicense(LicenseOptionName.StitchingAlignment).IsActivated;

            // Runs last because it needs the licence service, the tile layer manager, the open
            // project and the selected layer.
            UpdateAddTiles();
        }

        /// <summary>
        /// Undoes each subscription the constructor made. Handlers are detached only when disposing
        /// is true, and the base class finishes the disposal in both cases.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                microscopeManager.SparseTileSetsSupportChanged -= MicroscopeManager_SparseTileSetsSupportChanged;
                SelectionServiceHandler.CurrentLayerChanged -= SelectionServiceHandler_CurrentLayerChanged;
                viewerInteractionService.AreaSelectionRequested -= ViewerInteractionService_AreaSelectionRequested;
                viewerInteractionService.FreeHandLineRequested -= ViewerInteractionService_FreeHandLineRequested;
                viewerInteractionService.LineSelectRequested -= ViewerInteractionService_LineSelectRequested;
                viewerInteractionService.ResetToDefaultControlRequested -= ViewerInteractionService_ResetToDefaultControlRequested;
                viewerInteractionService.StagePointRequested -= ViewerInteractionService_StagePointRequested;

                ViewerService.CurrentFovChanged -= ViewerService_CurrentFovChanged;
                ViewerService.AreaSelectionMade -= ViewerService_AreaSelectionMade;
                if (tileLayerManager != null)
                {
                    tileLayerManager.CanCreateTilesetChanged -= TileLayerManager_CanCreateTilesetChanged;
                }
                // Detaches from the microscope manager that is active at disposal time, using the
                // same null and IStageGeometry checks as the constructor.
                if (PerseusApplication.ActiveMicroscopeManager != null)
                {
                    PerseusApplication.ActiveMicroscopeManager.CurrentStagePositionChanged -= MicroscopeManager_CurrentStagePositionChanged;
                    PerseusApplication.ActiveMicroscopeManager.HfwChanged -= MicroscopeManager_HfwChanged;

                    if (PerseusApplication.ActiveMicroscopeManager is IStageGeometry geometry)
                    {
                        geometry.StageGeometryChanged -= geometry_StageGeometryChanged;
                    }
                }

                projectWatcher.ProjectChanged -= projectWatcher_ProjectChanged;
                projectWatcher.LayerAdded -= projectWatcher_ProjectDataChanged;
                projectWatcher.LayerRemoved -= projectWatcher_ProjectDataChanged;
                projectWatcher.LayerMoved -= projectWatcher_ProjectDataChanged;
                projectWatcher.TileLayerChanged -= projectWatcher_SomethingChanged;
                projectWatcher.AnnotationLayerChanged -= projectWatcher_SomethingChanged;
                projectWatcher.MeasurementLayerChanged -= projectWatcher_SomethingChanged;
                projectWatcher.TileChanged -= projectWatcher_SomethingChanged;
                projectWatcher.PreviewLayerChanged -= projectWatcher_SomethingChanged;
                projectWatcher.GroupPropertyChanged -= projectWatcher_GroupPropertyChanged;
                projectWatcher.ImagePyramidLayerChanged -= projectWatcher_SomethingChanged;
                projectWatcher.ImageLayerChanged -= projectWatcher_SomethingChanged;
                projectWatcher.LargeImageLayerChanged -= projectWatcher_SomethingChanged;
                projectWatcher.HolderLayerChanged -= projectWatcher_SomethingChanged;
                projectWatcher.HolderFiducialChanged -= projectWatcher_SomethingChanged;

                // Uses the field that the constructor subscribed through.
                imagePyramidProvider.ImageChanged -= ImagePyramidProvider_ImageChanged;
                if (configurationService != null)
                {
                    configurationService.GetSettings<IViewerSettings>().PropertyChanged -= ViewerSettings_PropertyChanged;
                    configurationService.GetSettings<IViewerFontSettings>().PropertyChanged -= ViewerFontSettings_PropertyChange;
                }

                // Walks the current set of tile layer manager plugins, mirroring the loop in the
                // constructor.
                foreach (ITileLayerManager plugin in PerseusApplication.PluginContainer.GetServices<ITileLayerManager>())
                {
                    plugin.OutlineColorChanged -= pluginTileLayerManager_OutlineColorChanged;
                }
            }

            base.OnDispose(disposing);
        }

        #endregion

        #region Service callback handlers

        /// <summary>
        /// Forwards to the overridable handler, so subclasses can change how viewer FOV changes are
        /// taken up.
        /// </summary>
        private void ViewerService_CurrentFovChanged(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<FovRectangle> e)
        {
            ViewerServiceCurrentFovChanged(e);
        }

        /// <summary>
        /// Turns a finished area drag into an output image size and reports it to the interaction
        /// service. The height keeps the aspect ratio of the on-screen selection rectangle: a width
        /// of 1024 with a 400 x 300 rectangle gives 1024 * 300 / 400 = 768 pixels. Without event
        /// data or a loaded project it does nothing, and any error is logged and shown instead of
        /// being thrown.
        /// </summary>
        private void ViewerService_AreaSelectionMade(object sender, AreaSelectionMadeEventArgs e)
        {
            try
            {
                if (e == null || DataProject == null)
                    return;

                ViewerDragData dragData = e.DragData;

                // Uses the resolution of the sharpest image layer under the selection, so the
                // exported image keeps that layer's detail.
                int imageWidth = GetIdealSelectionWidth(e.Location, e.Size);

                Size imageSize = new Size(imageWidth, imageWidth * e.ClientSelectionRectangle.Height / e.ClientSelectionRectangle.Width);

                viewerInteractionService.NotifyAreaSelectionComplete(new AreaSelectionDetails(dragData, imageSize));
            }
            catch (Exception exception)
            {
                string message = "Failed to get image from selected area.";
                Log.Error(message, exception);
                DialogService.ShowUnexpectedError(message, exception, true);
            }
        }

        private void ViewerInteractionService_AreaSelectionRequested(object sender, EventArgs e)
        {
            CurrentTool = ViewerTool.GetStageRegion;
        }

        private void ViewerInteractionService_FreeHandLineRequested(object sender, EventArgs e)
        {
            CurrentTool = ViewerTool.FreeHandSelect;
        }

        private void ViewerInteractionService_LineSelectRequested(object sender, EventArgs e)
        {
            CurrentTool = ViewerTool.LineSelect;
        }

        private void ViewerInteractionService_ResetToDefaultControlRequested(object sender, EventArgs e)
        {
            CurrentTool = defaultToolMode;
        }

        /// <summary>
        /// Switches to point selection, then asks the viewer service to move the graphic's polygon
        /// points to the current location.
        /// </summary>
        private void ViewerInteractionService_StagePointRequested(object sender, StagePointGraphic graphic)
        {
            CurrentTool = ViewerTool.SelectPoint;
            ViewerService.UpdatePolygonPointsOnCurrentLocation(graphic);
        }

        /// <summary>
        /// Besides taking the new layer, refreshes the enabled flags, because adding tiles depends
        /// on whether the selected layer lies in a hidden group.
        /// </summary>
        private void SelectionServiceHandler_CurrentLayerChanged(object sender, EventArgs e)
        {
            CurrentLayer = SelectionServiceHandler.CurrentLayer;
            UpdateState();
        }

        private void MicroscopeManager_SparseTileSetsSupportChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// A change in whether the tile layer manager can create a tile set only affects the two
        /// add-tiles flags.
        /// </summary>
        private void TileLayerManager_CanCreateTilesetChanged(object sender, bool e)
        {
            UpdateAddTiles();
        }

        #endregion

        #region Service call handlers

        /// <summary>
        /// Default reaction mirrors the viewer's FOV into CurrentFieldOfView. Subclasses can
        /// override it to react differently.
        /// </summary>
        protected virtual void ViewerServiceCurrentFovChanged(Rendario.Applications.Perseus.Base.Types.EventArgs<FovRectangle> args)
        {
            CurrentFieldOfView = args.Data;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// False only while an acquisition job is running. Other running job types and every
        /// non-running state allow a double-click.
        /// </summary>
        public bool CanDoubleClick
        {
            get
            {
                return PerseusApplication.AcquisitionJobDirector.State != Maps.Common.PerseusBase.JobState.Running ||
                    !(PerseusApplication.AcquisitionJobDirector.CurrentJob is Maps.Common.PerseusBase.IAcquisitionJob);
            }
        }

        /// <summary>
        /// Test to see if we can create a sparse tileset
        /// </summary>
        private void UpdateAddTiles()
        {
            // Both flags need the image save licence, a tile layer manager that can create a tile
            // set, and an open project. The non-square flag also needs a microscope that supports
            // sparse tile sets. Even when everything is available, a flag is false while the
            // selected layer lies in a hidden group layer.
            bool rectSelectionLicensed = LicenseService.GetLicense(LicenseOptionName.ViewerImageSave).IsActivated;
            if (rectSelectionLicensed)
            {
                if (tileLayerManager?.CanCreateTileset == true &&
                    ProjectService.CurrentProject != null)
                {
                    AddTilesEnabled = !layersManagerService.IsLayerInHiddenGroupLayer(SelectionServiceHandler.CurrentLayer.CreateAdapter());
                }
                else
                {
                    AddTilesEnabled = false;
                }
            }
            else
            {
                AddTilesEnabled = false;
            }

            if (rectSelectionLicensed)
            {
                if (tileLayerManager?.CanCreateTileset == true &&
                    microscopeManager != null && microscopeManager.SparseTileSetsSupported &&
                    ProjectService.CurrentProject != null)
                {
                    AddNonSquareTilesEnabled = !layersManagerService.IsLayerInHiddenGroupLayer(SelectionServiceHandler.CurrentLayer.CreateAdapter());
                }
                else
                {
                    AddNonSquareTilesEnabled = false;
                }
            }
            else
            {
                AddNonSquareTilesEnabled = false;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Hook for subclasses to refresh more state. It runs on selection changes, sparse support
        /// changes and group visibility changes.
        /// </summary>
        protected virtual void UpdateState()
        {
            UpdateAddTiles();
        }
        #endregion

        #region Event callback handlers
        /// <summary>
        /// An outline color change from any tile layer manager marks the data dirty so the view
        /// redraws the outlines.
        /// </summary>
        private void pluginTileLayerManager_OutlineColorChanged(object sender, OutlineEventArgs e)
        {
            DataIsDirty = true;
        }

        #endregion

        #region Licensing

        /// <summary>
        /// Resolved on first use and cached in licenseService. The constructor and UpdateAddTiles
        /// are its first callers.
        /// </summary>
        public ILicenseService LicenseService => licenseService ??
                                                 (licenseService =
                                                     PerseusApplication.ServiceContainer.GetService<ILicenseService>());
        #endregion

        #region Microscope Geometry

        private void geometry_StageGeometryChanged(object sender, EventArgs e)
        {
            UpdateStageGeometry();
        }

        /// <summary>
        /// Reads the limits and the diameter from the active microscope when it implements the
        /// matching geometry interface and has a value. Each one it can't read is cleared, and both
        /// are cleared with no microscope. It then resets the view with ShowFullStage so the new
        /// geometry is shown.
        /// </summary>
        private void UpdateStageGeometry()
        {
            if (PerseusApplication.ActiveMicroscopeManager != null)
            {
                if (PerseusApplication.ActiveMicroscopeManager is IStageLimitsGeometry soGeometry && soGeometry.StageLimits.HasValue)
                {
                    // Converts both corners to SAL positions so the rest of the class uses one
                    // position type.
                    StageLimits = new Limits<Position>(soGeometry.StageLimits.Value.Min.ToSal(), soGeometry.StageLimits.Value.Max.ToSal());
                }
                else
                {
                    StageLimits = null;
                }

                if (PerseusApplication.ActiveMicroscopeManager is IStageDiameterGeometry siGeometry && siGeometry.StageDiameter.HasValue)
                {
                    StageDiameter = siGeometry.StageDiameter.Value.ToFeiType();
                }
                else
                {
                    StageDiameter = null;
                }
            }
            else
            {
                StageLimits = null;
                StageDiameter = null;
            }
            ShowFullStage();
        }
        #endregion

        #region Data and Methods Used by View Implementation

        public MainWindowViewModel Root { get; set;  }

        /// <summary>
        /// Picks the first known stage extent: a square of the stage diameter placed at (0, 0),
        /// else the stage limits rectangle, else the bounds of all data. For limits from -0.05 m to
        /// 0.05 m in X, the width is 0.1 m and 0.02 m is passed to Inflate for that axis.
        /// </summary>
        public void ShowFullStage()
        {
            if (StageDiameter != null)
            {
                CurrentFieldOfView = FovRectangleFactory.Create(new PointLength(0, 0, LinearUnit.Meters), new SizeLength(StageDiameter, StageDiameter));
            }
            else if (StageLimits.HasValue)
            {
                // Subtracting min from max gives the span of each axis, wherever the limits sit.
                Rendario.Common.Quantities.Length width = StageLimits.Value.Max.X - StageLimits.Value.Min.X;
                Rendario.Common.Quantities.Length height = StageLimits.Value.Max.Y - StageLimits.Value.Min.Y;
                var fov = FovRectangleFactory.Create(new PointLength(0, 0, LinearUnit.Meters),
                                                    new SizeLength(width.ToFeiType(), height.ToFeiType()));
                // Inflate the view a bit
                fov.Inflate(new LengthValue(fov.Width.Meters * 0.2), new LengthValue(fov.Height.Meters * 0.2));
                CurrentFieldOfView = fov;
            }
            else
            {
                // With no stage geometry the view falls back to the data. While Data is still null
                // this does nothing.
                CenterOnAllData();
            }
        }

        public TileLayer CurrentTileLayer
        {
            get { return currentTileLayer; }
            // Every assignment, even of the same layer, recomputes the limits from the plugin that
            // manages the layer.
            protected set
            {
                currentTileLayer = value;
                currentTileLayerLimits = GetLimitsFor(currentTileLayer);
            }
        }

        public ITileLayerLimits CurrentTileLayerLimits => currentTileLayerLimits;

        /// <summary>
        /// Returns null when there is no layer or no plugin manages it. DragResizeTileSet then
        /// ignores resize requests.
        /// </summary>
        private ITileLayerLimits GetLimitsFor(TileLayer tileLayer)
        {
            if (tileLayer == null)
            {
                return null;
            }
            ITileLayer adapter = tileLayer.CreateAdapter();
            ITileLayerManager plugin = PerseusApplication.PluginContainer.GetTileLayerManager(adapter);

            return plugin?.GetLimits(adapter);
        }
        #endregion

        #region Event Handlers

        private void ImagePyramidProvider_ImageChanged(object sender, ImageChangedEventArgs e)
        {
            DataIsDirty = true;
        }

        /// <summary>
        /// Each stage move also re-reads the microscope FOV through the CurrentStagePosition
        /// setter.
        /// </summary>
        private void MicroscopeManager_CurrentStagePositionChanged(object sender, StagePositionChangedEventArgs e)
        {
            CurrentStagePosition = e.NewPosition.ToSal();
        }

        /// <summary>
        /// An HFW change alters the size of the microscope FOV, so it is read again from the active
        /// manager.
        /// </summary>
        private void MicroscopeManager_HfwChanged(object sender, HfwChangedEventArgs e)
        {
            if (PerseusApplication.ActiveMicroscopeManager != null)
            {
                MicroscopeFieldOfView = PerseusApplication.ActiveMicroscopeManager.CurrentFov;
            }
        }

        /// <summary>
        /// Both property names are checked separately. A notification for any other name changes
        /// nothing.
        /// </summary>
        private void ViewerSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CursorColor")
            {
                CursorColor = configurationService.GetSettings<IViewerSettings>().CursorColor;
            }
            if (e.PropertyName == "InputsProfile")
            {
                UpdateCurrentInputProfil();
            }
        }

        /// <summary>
        /// Re-reads only the named font property from settings. The family name is wrapped in a new
        /// FontFamily each time it changes.
        /// </summary>
        private void ViewerFontSettings_PropertyChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FontSize")
            {
                FontSize = configurationService.GetSettings<IViewerFontSettings>().FontSize;
            }
            else if (e.PropertyName == "FontFamily")
            {
                FontFamily = new FontFamily(configurationService.GetSettings<IViewerFontSettings>().FontFamily);
            }
            else if (e.PropertyName == "BoldText")
            {
                BoldText = configurationService.GetSettings<IViewerFontSettings>().BoldText;
            }
            else if (e.PropertyName == "ItalicText")
            {
                ItalicText = configurationService.GetSettings<IViewerFontSettings>().ItalicText;
            }
        }

        /// <summary>
        /// Opacity, visibility and color correlation changes need a redraw. Visibility also runs
        /// UpdateState, because a group that becomes hidden turns off adding tiles for layers
        /// inside it.
        /// </summary>
        private void projectWatcher_GroupPropertyChanged(object sender, GroupPropertyChangedEventArgs e)
        {
            if (e.PropertyChangedEventArgs.PropertyName.Equals("Opacity") ||
                e.PropertyChangedEventArgs.PropertyName.Equals("Visible") ||
                e.PropertyChangedEventArgs.PropertyName.Equals("ColorCorrelationData"))
            {
                DataIsDirty = true;
            }

            if (e.PropertyChangedEventArgs.PropertyName.Equals("Visible"))
            {
                UpdateState();
            }
        }

        /// <summary>
        /// Shared by every content-level change event. Each one only asks for a redraw.
        /// </summary>
        private void projectWatcher_SomethingChanged(object sender, EventArgs e)
        {
            DataIsDirty = true;
        }

        /// <summary>
        /// A new project needs both the rebuilt data and a new add-tiles check, since that check
        /// needs an open project.
        /// </summary>
        private void projectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            UpdateData();
            UpdateAddTiles();
        }

        /// <summary>
        /// Structural layer changes rebuild the data, but the add-tiles flags are not rechecked
        /// here.
        /// </summary>
        private void projectWatcher_ProjectDataChanged(object sender, EventArgs e)
        {
            UpdateData();
        }

        #endregion

        #region Database Commands
        /// <summary>
        /// Implements the double click to center command on the viewer.
        /// It will move the stage to the double clicked position
        /// </summary>
        public virtual void DoubleClick(PointD stagePosition)
        {
            // Only the move/resize tool (also while no tool is chosen) and the workflow-align tool
            // move the stage on double-click.
            if (CurrentTool == ViewerTool.MoveResize || CurrentTool == ViewerTool.None ||
                CurrentTool == ViewerTool.AlignWorkflowLayer)
            {
                // The stage moves only when a microscope is connected and the system is not
                // locked. During holder alignment it moves only while a manual adjustment is
                // running.
                if (PerseusApplication.ActiveMicroscopeManager != null
                    && PerseusApplication.ActiveMicroscopeManager.IsConnected
                    && !systemLockService.IsLocked)
                {
                    if (!Root.HolderAlignmentInProgress || Root.ManualAdjustInProgress)
                    {
                        try
                        {
                            // The clicked point is in meters and becomes only an X and Y target.
                            // The move is requested asynchronously, and errors thrown while
                            // starting it are logged and shown as a message.
                            PerseusApplication.ActiveMicroscopeManager.MoveToAsync(this, new Rendario.Applications.Perseus.Base.Types.Position(new Rendario.Applications.Perseus.Base.Types.Length(stagePosition.X, Rendario.Applications.Perseus.Base.Types.Length.LengthUnit.Meters),
                                                                                                      new Rendario.Applications.Perseus.Base.Types.Length(stagePosition.Y, Rendario.Applications.Perseus.Base.Types.Length.LengthUnit.Meters)));
                        }
                        catch (Exception ex)
                        {
                            string message = "Error while moving the stage";
                            Log.Error(message, ex);
                            DialogService.ShowMessage(message, ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the visible layers that are not hidden in the tree, descending into groups at
        /// any depth, and fits the view around them. A group that is itself an IVisibleLayer is
        /// added along with its children. With no data, or with no such layer, the view stays as it
        /// is.
        /// </summary>
        public void CenterOnAllData(bool animate=false)
        {
            if (Data != null)
            {
                List<IVisibleLayer> visibleLayers = new List<IVisibleLayer>();

                foreach (ILayer layer in Data)
                {
                    if (layer is IVisibleLayer && !layer.HiddenInTreeview)
                        visibleLayers.Add(layer as IVisibleLayer);

                    if (layer is ILayerGroup)
                    {
                        FillVisibleLayersList(layer as ILayerGroup, visibleLayers);
                    }
                }

                if (visibleLayers.Count > 0)
                {
                    CenterOn(visibleLayers.ToArray(), animate);
                }
            }
        }

        /// <summary>
        /// An iteration algorithm that recursively goes through all the layers and sub layers
        /// in the selected group layer and adds the visible ones to the given list.
        /// </summary>
        /// <param name="parentGroup">The group layer to iterate through in search for visible sub-layers</param>
        /// <param name="layersList">The list containing all the visible layers</param>
        private void FillVisibleLayersList(ILayerGroup parentGroup, List<IVisibleLayer> layersList)
        {
            // A layer hidden in the tree is not added, but if it is a group its children are still
            // visited. Recursion stops at groups with no layers.
            foreach(ILayer layer in parentGroup.Layers)
            {
                IVisibleLayer visibleLayer = layer as IVisibleLayer;
                if (visibleLayer != null && !layer.HiddenInTreeview)
                    layersList.Add(visibleLayer);

                if (layer is ILayerGroup)
                {
                    FillVisibleLayersList(layer as ILayerGroup, layersList);
                }
            }
        }

        /// <summary>
        /// Scales the view position per axis: factors of -1 and 1 mirror it across the Y axis, so
        /// an X of 0.02 m becomes -0.02 m. It works on a copy, so ActualFieldOfView stays
        /// untouched, and MakeValidFov replaces a zero or negative size before the result is
        /// applied.
        /// </summary>
        protected void FlipFov(double factorX, double factorY)
        {
            FovRectangle fov = new FovRectangle(ActualFieldOfView);
            fov.X = (fov.X.ToBaseType() * factorX).ToPluginType();
            fov.Y = (fov.Y.ToBaseType() * factorY).ToPluginType();

            CurrentFieldOfView = MakeValidFov(fov);
        }

        /// <summary>
        /// Keeps the size of the view and exchanges only its X and Y position, for stages whose
        /// axes are reported swapped.
        /// </summary>
        protected void SwapStageAxesInFov()
        {
            // Swap the horizontal and vertical position of the fov
            FovRectangle fov = new FovRectangle(ActualFieldOfView);
            fov.X = ActualFieldOfView.Y;
            fov.Y = ActualFieldOfView.X;

            CurrentFieldOfView = MakeValidFov(fov);
        }

        /// <summary>
        /// Does nothing unless the selected layer is a visible layer.
        /// </summary>
        public void CenterOnCurrentLayer()
        {
            if (CurrentLayer != null && CurrentLayer is IVisibleLayer)
            {
                CenterOn(CurrentLayer as IVisibleLayer);
            }
        }

        /// <summary>
        /// Converts each layer to its plugin adapter and keeps only adapters that are visible
        /// layers. The viewer service then returns one FOV that covers them all, and SetFov applies
        /// it.
        /// </summary>
        public void CenterOn(IVisibleLayer[] layers, bool animate = false)
        {
            List<IVisibleLayer> pluginVisibleLayer = new List<IVisibleLayer>();

            foreach (IVisibleLayer perseusVisibleLayer in layers)
            {
                if (perseusVisibleLayer.CreateAdapter() is IVisibleLayer pluginVisLayer)
                {
                    pluginVisibleLayer.Add(pluginVisLayer);
                }
            }

            FovRectangle newfov = ViewerService.GetEncapsulatingFov(pluginVisibleLayer);
            SetFov(newfov, animate);
        }

        internal void CenterOn(FovRectangle newFov)
        {            
            // This new FOV from view data has an unrotated bottom edge and left edges.  We need to first rotate that unrotated
            // FOV by the shape's angle, and at the same time rotate by the stage angle because the shape was defined in viewer coordinates, which were
            // rotated by the stage angle. Then we need to calculate the center of that  FOV because 
            // the zoomAndCenterTo method expects to center on the center of the fov and now we have the bottom and left edges as our input.
            double stageRotationAngle = CurrentStagePosition.R != null?CurrentStagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Radians):0;

            AngleValue stageAngle = new AngleValue(stageRotationAngle);
            AngleValue layerAngle = newFov.Angle;
            var rotationAngle = newFov.RotationAngle.Radians;
            double left = newFov.X.Meters;
            double top = newFov.Y.Meters;

            // Rotate the rectangle about the stage center
            Point centerOfRotation = new Point(left, top);
            System.Windows.Media.Matrix rotationMatrix = new System.Windows.Media.Matrix();
            // Rotation is about the stage origin by the layer angle minus the stage angle. With a
            // layer at 40° and a stage at 10°, the corner point is turned by 30°.
            rotationMatrix.RotateAt(layerAngle.Degrees - stageAngle.Degrees, 0, 0);
            centerOfRotation = rotationMatrix.Transform(centerOfRotation);

            // Convert to a center for the new FovRectangle object with width being left to right, and height being bottom to top
            var newRect = new FovRectangle(Rendario.Applications.Perseus.Base.Types.Length.FromMeters(centerOfRotation.X), Rendario.Applications.Perseus.Base.Types.Length.FromMeters(centerOfRotation.Y),
                                           Rendario.Applications.Perseus.Base.Types.Length.FromMeters(newFov.Width.Meters), Rendario.Applications.Perseus.Base.Types.Length.FromMeters(newFov.Height.Meters), Rendario.Applications.Perseus.Base.Types.Angle.FromRadians(stageAngle.Radians));

            // The viewer turns to the layer angle plus the rectangle's own rotation, less the
            // stage angle: 40° + 5° - 10° gives 35°. The preview flag is set for this rotation.
            var newAngle = new Angle(layerAngle.Radians + rotationAngle - stageAngle.Radians, AngleUnit.Radians);

            RotateView(newAngle, true);

            // Rotation is requested before the new centre and size are applied.
            SetFov(newRect);
        }

        /// <summary>
        /// Single path for view changes made through the viewer service. A subclass can override it
        /// to intercept or adjust them.
        /// </summary>
        protected virtual void SetFov(FovRectangle fov, bool animate = false)
        {
            ViewerService.CenterAndZoomOn(fov, animate);
        }

        /// <summary>
        /// Does nothing when the layer's adapter is not a visible layer.
        /// </summary>
        public void CenterOn(IVisibleLayer layer, bool animate = false)
        {
            if (layer.CreateAdapter() is IVisibleLayer pluginVisibleLayer)
            {
                FovRectangle newfov = ViewerService.GetEncapsulatingFov(pluginVisibleLayer);
                SetFov(newfov, animate);
            }
        }

        /// <summary>
        /// Asks the viewer service to express the given FOV relative to the layer, then moves the
        /// view there without animation.
        /// </summary>
        public void CenterOn(FovRectangle fov, IVisibleLayer layer)
        {
            if (layer.CreateAdapter() is IVisibleLayer pluginVisibleLayer)
            {
                FovRectangle newfov = ViewerService.GetRelativeFov(fov, pluginVisibleLayer);
                SetFov(newfov);
            }
        }

        /// <summary>
        /// Frames the layers and the enabled alignment points, then passes 20 % of the width and
        /// height to Inflate, so points on the border stay inside the view.
        /// </summary>
        public void CenterOnFovAndAlignmentPts(IList<ILayer> layers)
        {
            FovRectangle fov = GetFovFromLayersAndAlignmentPts(layers);
            fov.Inflate(new LengthValue(fov.Width.Meters * 0.2), new LengthValue(fov.Height.Meters * 0.2));
            CurrentFieldOfView = fov;
        }

        /// <summary>
        /// Falls back to a 0.01 m square at (0, 0) when no layer can be shown, so callers always
        /// get a rectangle they can inflate and apply.
        /// </summary>
        private FovRectangle GetFovFromLayersAndAlignmentPts(IList<ILayer> layers)
        {
            if (layers.Any(x => x is IVisibleLayer))
            {
                var visibleLayerPoints = new List<Point>();
                //first find the max and min for all the layers in view as well as the current alignment points.
                foreach (IVisibleLayer visLayer in layers.Where(x => x is IVisibleLayer).Cast<IVisibleLayer>())
                {
                    foreach (Point point in GetTransformedFov(visLayer.GetVisibleBounds(), visLayer))
                    {
                        visibleLayerPoints.Add(point);
                    }
                }

                // Only enabled points count. A disabled point keeps its coordinates but is left
                // out of the framing.
                if (AlignmentPoint3Enabled) visibleLayerPoints.Add(AlignmentPoint3);
                if (AlignmentPoint2Enabled) visibleLayerPoints.Add(AlignmentPoint2);
                if (AlignmentPoint1Enabled) visibleLayerPoints.Add(AlignmentPoint1);

                // Based on these we construct our FOV
                return GetFovFromPoints(visibleLayerPoints.ToArray());
            }
            return FovRectangleFactory.Create(new PointLength(0, 0, LinearUnit.Meters), new SizeLength(0.01, 0.01, LinearUnit.Meters));
        }

        /// <summary>
        /// Returns the bounds of all visible layers in the list, or the same 0.01 m fallback square
        /// as the alignment variant. It does not inflate the result.
        /// </summary>
        public FovRectangle TryGetFovFromVisibleLayers(IList<ILayer> layers)
        {
            if (layers.Any(x => x is IVisibleLayer))
            {
                IEnumerable<IVisibleLayer> visibleLayers = layers.Where(x => x is IVisibleLayer).Cast<IVisibleLayer>();
                return GetFovFromLayers(visibleLayers.ToArray());
            }
            return FovRectangleFactory.Create(new PointLength(0, 0, LinearUnit.Meters), new SizeLength(0.01, 0.01, LinearUnit.Meters));
        }

        /// <summary>
        /// Collects the four transformed corners of every layer and returns one rectangle that
        /// bounds them all.
        /// </summary>
        protected FovRectangle GetFovFromLayers(IVisibleLayer[] layers)
        {
            List<Point> visibleLayerPoints = new List<Point>();

            // This gives us the min and max x and y of the row / col bounds
            foreach (IVisibleLayer layer in layers)
            {
                foreach (Point point in GetTransformedFov(layer.GetVisibleBounds(), layer))
                {
                    visibleLayerPoints.Add(point);
                }
            }

            // Based on these we construct our FOV
            return GetFovFromPoints(visibleLayerPoints.ToArray());
        }

        /// <summary>
        /// The bounds are axis-aligned in stage coordinates. The angle is then set to the stage
        /// rotation, or to an empty angle without an R axis, so the viewer places the rectangle in
        /// the stage frame.
        /// </summary>
        protected FovRectangle GetFovFromPoints(Point[] fovPoints)
        {
            FovRectangle fov = FovRectangle.FromPointMeters(fovPoints);

            // But, we need to derotate the curr stage rotation angle, since this 
            // fov is in stage coordinates
            fov.Angle = CurrentStagePosition.HasR ? CurrentStagePosition.R.ToPluginType() : Angle.Empty.ToPluginType();
            return fov;
        }

        /// <summary>
        /// Rotates the view to the currently selected tile layer
        /// </summary>
        public void RotateTo(IVisibleLayer visibleLayer)
        {
            // The current stage angle in the same angle type as the layer angles. It is zero when
            // the stage reports no R axis.
            Angle currentAngle = CurrentStagePosition.HasR ? CurrentStagePosition.R.ToBaseType().ToFeiType() : new Angle(0, AngleUnit.Degrees);

            // By Aggregating the layer's cachable transforms (these are ones that don't involve stage rotation / x / y), we're capable of getting the angle 
            // including all transforms save two things: stage rotation and layer origin offsets.  To get those, what we do is apply a similar layer rotation as
            // we do for movement, which was done in the viewer service, and then getting the layer rotation off of that.  We apply back in the stage rotation
            // and layer rotation to get what's left to apply to the stage rotation.
            var trans = visibleLayer.TransformHistory.Aggregate();
            double xOff = visibleLayer.StagePosition.ToBaseType().X.Value.Meters;
            double yOff = -(visibleLayer.StagePosition.ToBaseType().Y.Value.Meters);
            // The pivot is the layer's stage position with its Y negated.
            trans.RotateAt((float)visibleLayer.LayerRotation.GetValue(AngleUnit.Degrees), xOff, yOff); //Rotate the viewer to match layer angle

            // We rotate the viewer by the difference between its combined rotation angle, and the stage angle
            Angle newAngle = (trans.GetAngle() + visibleLayer.StagePosition.GetRotation()) - currentAngle;
            // Rotates first, then fits the view to the layer.
            RotateView(newAngle);
            CenterOn(visibleLayer);
        }

        /// <summary>
        /// The viewer service takes degrees as a float, so the angle is converted to degrees and
        /// narrowed.
        /// </summary>
        public void RotateView(Angle angle, bool withPreview=false)
        {
            ViewerService.RotateViewer(Convert.ToSingle(angle.GetValue(AngleUnit.Degrees)), withPreview);
        }

        /// <summary>
        /// StraightViewCommand calls this with 0 to return the view to an unrotated state.
        /// </summary>
        public void RotateView(float angle)
        {
            RotateView(new Angle(angle, AngleUnit.Degrees));
        }

        /// <summary>
        /// Transforms the points in the layer of the viewer (rotated by the stage angle) to their equivalents in stage in meters, which is the same seen
        /// by the viewer UI.
        /// </summary>
        private Point[] GetReversePointsTransformationFromLayer(Point[] pointsToTransform, IVisibleLayer layer)
        {
            // Works on a copy, so the caller's polygon keeps its viewer coordinates.
            Point[] transformedPoints = pointsToTransform.Clone() as Point[];
            Matrix transform = layer.TransformHistory.Aggregate();

            FovRectangle fov = layer.GetVisibleBounds();

            double offsetX = fov.X.Meters;
            double offsetY = fov.Y.Meters;
            
            // Rotate the viewer's rotation angle to having the rotation applied
            transform.RotateAtPrepend(fov.RotationAngle.ToBaseType().Degrees, offsetX, offsetY);

            // Rotate in the stage rotation angle plus the layer angle, reverse the angles (since we're starting with viewer coordinates, but ending with stage 
            // coords.
            double layerAngle = fov.Angle.ToBaseType().Degrees;
            // The extra rotation is the stage angle minus the layer's FOV angle: 30° and 10° give
            // 20°, which is applied as -20°. Without an R axis it is minus the layer angle.
            double stageRotation = CurrentStagePosition.HasR ? CurrentStagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees) - layerAngle : 0 - layerAngle;
            transform.Rotate(-stageRotation);
            // Inverting turns the corner-to-view mapping of GetTransformedFov around, so viewer
            // points map back to stage points in the layer's frame.
            transform.Invert();

            transform.Transform(transformedPoints); 

            return transformedPoints;
        }

        /// <summary>
        /// Returns the corners of the FOV in the order left-top, right-top, right-bottom,
        /// left-bottom, after three steps: the layer's aggregated transform, the FOV rotation about
        /// the FOV position, and the stage-versus-layer rotation. The result matches where the
        /// viewer shows the corners.
        /// </summary>
        private Point[] GetTransformedFov(FovRectangle fov, IVisibleLayer layer)
        {
            Point[] transformedFov = new []
            {
                new Point(fov.Left.Meters, fov.Top.Meters),
                new Point(fov.Right.Meters, fov.Top.Meters),
                new Point(fov.Right.Meters, fov.Bottom.Meters),
                new Point(fov.Left.Meters, fov.Bottom.Meters)
            };

            var fovTransform = layer.TransformHistory.Aggregate();

            // Rotate the transform by the same amount the viewer was rotated when building these points     
            double fovOffsetX = fov.X.Meters;
            double fovOffsetY = fov.Y.Meters;
            fovTransform.RotateAtPrepend(fov.RotationAngle.ToBaseType().Degrees, fovOffsetX, fovOffsetY);

            double layerAngle = fov.Angle.ToBaseType().Degrees;
            // Same stage-minus-layer angle as in GetReversePointsTransformationFromLayer, so both
            // directions use one rotation.
            double stageRotation = CurrentStagePosition.HasR ? CurrentStagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees) - layerAngle : 0 - layerAngle;
            
            fovTransform.Rotate(-stageRotation);
            fovTransform.Transform(transformedFov);

            return transformedFov;
        }

        /// <summary>
        /// Makes a rectangle with a zero or negative side usable. If only one side is invalid, the
        /// valid side is copied onto it. If both are invalid, each side becomes 1/100 of the stage
        /// limits on that axis, or 1000 µm without limits; limits 0.1 m wide give 0.001 m. A valid
        /// rectangle passes through unchanged, and the argument itself is changed and returned.
        /// </summary>
        private FovRectangle MakeValidFov(FovRectangle rect)
        {
            if (rect.Width.Meters <= 0 || rect.Height.Meters <= 0)
            {
                if (rect.Width.Meters <= 0 && rect.Height.Meters > 0)
                {
                    rect.Width = rect.Height;
                }
                else if (rect.Width.Meters > 0 && rect.Height.Meters <= 0)
                {
                    rect.Height = rect.Width;
                }
                else
                {
                    if (StageLimits.HasValue)
                    {
                        rect.Width = ((StageLimits.Value.Max.X - StageLimits.Value.Min.X).ToBaseType() / 100).ToPluginType();
                        rect.Height = ((StageLimits.Value.Max.Y - StageLimits.Value.Min.Y).ToBaseType() / 100).ToPluginType();
                    }
                    else
                    {
                        rect.Width = Rendario.Applications.Perseus.Base.Types.Length.FromMicrometers(1000).ToPluginType();
                        rect.Height = Rendario.Applications.Perseus.Base.Types.Length.FromMicrometers(1000).ToPluginType();
                    }
                }
            }

            return rect;
        }

        /// <summary>
        /// Shows the microscope's current FOV, enlarged by 20 % of its width and height. It does
        /// nothing without an active microscope, and it goes to the viewer service directly instead
        /// of through CurrentFieldOfView.
        /// </summary>
        public void GoToMicoscopeFov(bool animate=false)
        {
            if (PerseusApplication.ActiveMicroscopeManager != null)
            {
                IFovRectangle fov = PerseusApplication.ActiveMicroscopeManager.CurrentFov;
                fov.Inflate((fov.Width.ToBaseType() * 0.2).ToPluginType(), (fov.Height.ToBaseType() * 0.2).ToPluginType());          
              
                MapsServices.GetService<IViewerService>().CenterAndZoomOn((FovRectangle)fov, animate);
            }
        }

        /// <summary>
        /// Setting the same layer does nothing. A new layer updates CurrentTileLayer, which is null
        /// for any other layer type, and whether the stitch tool is offered.
        /// </summary>
        public virtual ILayer CurrentLayer
        {
            get { return currentLayer; }
            set
            {
                if (currentLayer != value)
                {
                    currentLayer = value;

                    CurrentTileLayer = currentLayer as TileLayer;

                    StitchSelectionVisible = DetermindeStitchingSupported(CurrentTileLayer);
                    OnPropertyChanged(nameof(CurrentLayer));
                }
            }
        }

        /// <summary>
        /// True only when a plugin manages the tile layer and reports that it supports stitching.
        /// </summary>
        private bool DetermindeStitchingSupported(TileLayer tileLayer)
        {
            if (tileLayer == null)
            {
                return false;
            }
            ITileLayer adapter = tileLayer.CreateAdapter();
            ITileLayerManager plugin = PerseusApplication.PluginContainer.GetTileLayerManager(adapter);
            return plugin?.IsStitchingSupported(adapter) == true;
       }

        #endregion

        #region Database Commands (TileLayer)
        /// <summary>
        /// The layer creation function, both sparse and full tileset.
        /// </summary>
        public async void CreateLayer(PointD origin, SizeLength size, bool oval, Angle viewerRotation = null, Point[] polygonShape = null)
        {
            ITileLayerManager tileLayerManager = PerseusApplication.PluginContainer.GetCurrentService<ITileLayerManager>();
            // The progress dialog is not modal and cannot be cancelled. It stays up until
            // creation, masking, selection and post-creation handling finish, including the
            // awaited shape steps.
            using (var dialogWrapper = DialogFactoryService.CreateProgressDialog("Creating tile set...", "Please wait"))
            {
                dialogWrapper.IsModal = false;
                dialogWrapper.IsCancelVisible = false;
                dialogWrapper.ShowDialog();

                Position pos;
                // The stage rotation defaults to 0°. It is taken from the microscope only when one
                // is connected and reports an R value.
                Rendario.Applications.Perseus.Base.Types.Angle rotation = Rendario.Applications.Perseus.Base.Types.Angle.FromDegrees(0);

                if (PerseusApplication.ActiveMicroscopeManager != null && PerseusApplication.ActiveMicroscopeManager.IsConnected)
                {
                    if (PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R != null)
                    {
                        rotation = PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.Value;
                    }
                }

                // The new layer's origin is the clicked or drawn point, with the stage rotation as
                // R.
                pos = new Position { X = new Rendario.Common.Quantities.Length(origin.X), Y = new Rendario.Common.Quantities.Length(origin.Y), R = rotation.ToQuantity() };

                // Width and height stay null when no size is given, as in a single click through
                // AddTiles(PointD).
                var creationParams = new TileLayerCreationParameters(pos.ToBaseType(), true)
                {
                    TileLayerManager = tileLayerManager,
                    Position = pos.ToBaseType(),
                    Width = size?.Width.ToBaseType(),
                    Height = size?.Height.ToBaseType(),
                    ViewerRotation = viewerRotation?.ToBaseType()
                };

                TileLayer tileLayer = coreLayersManagerService.CreateNewTileLayer(creationParams);

                // An oval gets an ellipse mask. Otherwise a polygon mask is applied only when a
                // shape was drawn, and a point click gets no mask.
                if (oval)
                {
                    await ApplyNewShape(tileLayer.ApplyEllipseMask());
                }
                else if (polygonShape != null)
                {
                    // If the created layer's R differs from the requested one, the polygon is
                    // turned by the difference about (0, 0) to match: requested 30° and layer 25°
                    // turn it by 5°. Matrix.Transform changes the array in place.
                    if (creationParams.Position.R != null && tileLayer.Origin.R.ToBaseType() != creationParams.Position.R.Value)
                    {
                        Rendario.Applications.Perseus.Base.Types.Angle rotationDiff = creationParams.Position.R.Value - tileLayer.Origin.R.ToBaseType();
                        System.Windows.Media.Matrix rotationMatrix = new System.Windows.Media.Matrix();
                        rotationMatrix.Rotate(rotationDiff.Degrees);
                        rotationMatrix.Transform(polygonShape);
                    }

                    // Same correction for the area rotation, but turned about the layer origin.
                    if (creationParams.AreaRotation != null && tileLayer.LayerRotation.ToBaseType() != creationParams.AreaRotation.Value)
                    {
                        Rendario.Applications.Perseus.Base.Types.Angle rotationDiff = creationParams.AreaRotation.Value - tileLayer.LayerRotation.ToBaseType();
                        System.Windows.Media.Matrix rotationMatrix = new System.Windows.Media.Matrix();
                        rotationMatrix.RotateAt(rotationDiff.Degrees, tileLayer.Origin.X.Value, tileLayer.Origin.Y.Value);
                        rotationMatrix.Transform(polygonShape);
                    }

                    await ApplyNewShape(tileLayer.ApplyPolygonMask(polygonShape));
                    if (polygonShape.Length == 4)
                    {
                        // Rectangle was created. Remove the mask if it is not needed
                        tileLayer.VerifyMaskNeeded();
                    }
                }

                // Selects the new layer, then lets it run its own post-creation handling, and
                // brings the main window back to the front.
                SelectionServiceHandler.Select(tileLayer);

                tileLayer.HandleAfterLayerCreation();

                System.Windows.Application.Current.MainWindow.Activate();
            }

            // The stamp tool stays active after creation. Any other tool returns to the default
            // once the progress dialog has closed.
            if (CurrentTool != ViewerTool.StampTileSet)
            {
                CurrentTool = defaultToolMode;
            }
        }

        /// <summary>
        /// Awaits a shape task behind a waiting dialog. Failures are logged and shown, not
        /// rethrown, so CreateLayer goes on to select the layer.
        /// </summary>
        private async Task ApplyNewShape(Task applyShapeAction)
        {
            try
            {
                using (DialogService.ShowWaitingDialog("Updating Shape", "Updating tile layer shape. Please wait..."))
                {
                    await applyShapeAction;
                }

            }
            catch (Exception exception)
            {
                string message = "Failed to update tile layer shape.";
                Log.Error(message, exception);
                DialogService.ShowUnexpectedError(message, exception, true);
            }
        }

        /// <summary>
        /// Turns a dragged size into tile counts using the layer's tile HFW/VFW and overlap, then
        /// clamps them: at least 1 each, at most the row and column limits, and a product of at
        /// most TilesMax. When the product is too big, rows shrink first, but not below the current
        /// row count, and then columns, but not below the current column count. With limits 10 x
        /// 10, TilesMax 50, a 4 x 4 layer and a drag to 8 x 8, rows drop to 6 (48 tiles).
        /// </summary>
        private void DragResizeTileSet(ResizeTileLayerEventArgs args)
        {
            // Without limits for the current tile layer the request is ignored and args.Success is
            // left untouched.
            if (CurrentTileLayerLimits == null) return;

            TileLayer layer = args.TileLayer;
            SizeLength size = args.TotalFieldSize;

            uint newTileRows;
            uint newTileCols;

            //Calulate the rows and columns needed to provide the size with the current HFW value.
            newTileCols = TilingMath.StagePositioning.GetTileCount(layer.TileHfw, size.Width, layer.OverlapHorizontal);
            newTileRows = TilingMath.StagePositioning.GetTileCount(layer.TileVfw, size.Height, layer.OverlapVertical);

            if (newTileCols < 1)
            {
                newTileCols = 1;
            }

            if (newTileRows < 1)
            {
                newTileRows = 1;
            }

            if (newTileRows > CurrentTileLayerLimits.RowsMax)
            {
                newTileRows = CurrentTileLayerLimits.RowsMax;
            }

            if (newTileCols > CurrentTileLayerLimits.ColumnsMax)
            {
                newTileCols = CurrentTileLayerLimits.ColumnsMax;
            }

            if (newTileCols * newTileRows > CurrentTileLayerLimits.TilesMax)
            {
                // If we are bigger than we can handle, then adjust rows and columns to fit within the limit.
                while (newTileRows > layer.Rows)
                {
                    newTileRows--;

                    if (newTileCols * newTileRows <= CurrentTileLayerLimits.TilesMax)
                    {
                        break;
                    }
                }

                if (newTileCols * newTileRows > CurrentTileLayerLimits.TilesMax)
                {
                    while (newTileCols > layer.Columns)
                    {
                        newTileCols--;

                        if (newTileCols * newTileRows <= CurrentTileLayerLimits.TilesMax)
                        {
                            break;
                        }
                    }
                }
            }

            // If the shrinking could not reach TilesMax, the layer stays as it is and the caller
            // is told through args.Success.
            if (newTileCols * newTileRows <= CurrentTileLayerLimits.TilesMax)
            {
                // Passes the new counts, the event's Left and Up flags and the project to the
                // layer's Resize.
                layer.Resize(null, newTileCols, newTileRows, args.Left, args.Up, true, DataProject);

                args.Success = true;
            }
            else
            {
                args.Success = false;
            }
        }

        #endregion

        #region Commands / Events
        public IMapsCommand DoubleClickCommand { get; }

        #region NewTileSetCommand

        public IMapsCommand NewTileSetCommand { get; }

        /// <summary>
        /// Accepts a point, an area selection or a drawn tile set, and each one creates a tile
        /// layer. A point gives a layer with no size at the current viewer rotation.
        /// </summary>
        private void NewTileSetCommandExecute(object param)
        {
            if (param is PointD)
            {
                PointD pointParam = (PointD)param;
                AddTiles(pointParam);
            }

            if (param is AreaSelectionEventArgs selectionEventArgs)
            {
                AddTiles(selectionEventArgs);
            }

            if (param is TileSetDrawnEventArgs tileSetEventArgs)
            {
                AddTiles(tileSetEventArgs);
            }
        }
        #endregion

        #region ResizeTileSetCommand
        public IMapsCommand ResizeTileSetCommand { get; }
        #endregion

        #region NewAnnotation command
        public IMapsCommand NewAnnotationCommand { get; }
        #endregion

        #region NewMeasurement command

        public IMapsCommand NewMeasurementCommand { get; }

        public IMapsCommand StraightViewCommand { get; }

        /// <summary>
        /// Unpacks the drawn measurement and forwards its type, points and viewer rotation.
        /// </summary>
        private void NewMeasurement(MeasurementDrawnEventArgs args)
        {
            NewMeasurement(args.Measurement, args.Points, args.ViewerRotation);
        }

        /// <summary>
        /// Only rulers ask for a name, and they are created only when the prompt is confirmed. The
        /// tool returns to the default whether or not the prompt was confirmed.
        /// </summary>
        public void NewMeasurement(MeasurementType measurement, IList<PointLength> points, Angle additionalRotation = null)
        {
            System.Drawing.Color constructionColor = configurationService.GetSettings<IProjectSettings>().DefaultAnnotationColor.ToDrawingColor();
            // Angle measurements default to the name "Angle", and every other type, rulers
            // included, to "Line".
            string measurementDescriptiveDefaultName = measurement == MeasurementType.Angle ? "Angle" : "Line";

            if (measurement == MeasurementType.Ruler)
            {
                var dialogResult = DialogService.PromptForString("New Annotation", "Name:", measurementDescriptiveDefaultName);
                if (dialogResult.Result == Result.Ok)
                {
                    CreateMeasurementLayer(additionalRotation ?? new Angle(0, AngleUnit.Degrees), dialogResult.Value, measurement, points, constructionColor);
                }
            }
            else
            {
                CreateMeasurementLayer(additionalRotation ?? new Angle(0, AngleUnit.Degrees), measurementDescriptiveDefaultName, measurement, points, constructionColor);
            }

            // Switch back to mouse mode.
            CurrentTool = defaultToolMode;
        }

        /// <summary>
        /// Builds the layer under a lock on the project, so naming and adding to the current group
        /// happen together. It returns null with no open project. The layer takes the given color
        /// and the viewer font settings, then becomes the selection.
        /// </summary>
        public MeasurementLayer CreateMeasurementLayer(Angle layerRotation, string layerName, MeasurementType measurement, IList<PointLength> points, System.Drawing.Color drawColor)
        {
            using (DialogService.ShowWaitingDialog("Please wait", "Creating measurement..."))
            {
                if (ProjectService.CurrentProject != null)
                {
                    MeasurementLayer measurementLayer;
                    lock (ProjectService.CurrentProject)
                    {
                        IViewerFontSettings viewerSettings =
                            MapsServices.GetService<IConfigurationService>().GetSettings<IViewerFontSettings>();
                        LayerGroup group = ProjectService.CurrentProject.GetCurrentLayerGroup();
                        measurementLayer = new MeasurementLayer(measurement, points) { DisplayName = layerName, Color = drawColor, LayerRotation = new Angle(0, AngleUnit.Degrees), FontFormat = new Maps.Common.Types.FontFormat(viewerSettings.FontFamily, viewerSettings.FontSize, viewerSettings.BoldText, viewerSettings.ItalicText) };
                        ProjectService.CurrentProject.AssignUniqueLayerName(group, measurementLayer);
                        group.Layers.Add(measurementLayer);
                    }

                    SelectionServiceHandler.Select(measurementLayer);
                    return measurementLayer;
                }
            }
            return null;
        }

        /// <summary>
        /// Unpacks the drawn annotation and forwards its origin, size and viewer rotation.
        /// </summary>
        private void NewAnnotation(AnnotationDrawnEventArgs args)
        {
            NewAnnotation(args.Origin, args.Size, args.ViewerRotation);
        }

        /// <summary>
        /// A size of zero within 1e-14 on both axes makes a site; anything else is an area. The
        /// dialog can rename it. On OK the origin gets the stage R of a connected microscope, or 0°
        /// otherwise. The tool returns to the default even when the dialog is cancelled.
        /// </summary>
        public void NewAnnotation(PointD origin, SizeLength size, Angle additionalRotation = null)
        {
            string typeName;
            if (Decimal.DoubleEqualsWithDelta(size.Width.RawValue, 0, 1e-14) &&
                Decimal.DoubleEqualsWithDelta(size.Height.RawValue, 0, 1e-14))
            {
                typeName = "Site of interest";
            }
            else
            {
                typeName = "Area of interest";
            }

            CreateAnnotationViewModel viewModel = new CreateAnnotationViewModel(PerseusApplication.ActiveMicroscopeManager) { DialogTitle = "New Annotation", Name = typeName };
            if (ShowCreateAnnotation(viewModel) == PromptResult.Ok)
            {
                Rendario.Applications.Perseus.Base.Types.Angle rotation = Rendario.Applications.Perseus.Base.Types.Angle.FromDegrees(0);
                if (PerseusApplication.ActiveMicroscopeManager != null && PerseusApplication.ActiveMicroscopeManager.IsConnected)
                {
                    Rendario.Applications.Perseus.Base.Types.Position stagePosition = PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition;
                    if (stagePosition.R != null)
                    {
                        rotation = stagePosition.R.Value;
                    }
                }

                Position pos = new Position { X = new Rendario.Common.Quantities.Length(origin.X), Y = new Rendario.Common.Quantities.Length(origin.Y), R = rotation.ToQuantity() };

                CreateAnnotationLayer(pos, size, additionalRotation ?? new Angle(0, AngleUnit.Degrees), viewModel.Name, viewModel);
            }
            CurrentTool = defaultToolMode;
        }

        /// <summary>
        /// Creates the annotation under a lock on the project, selects it and returns it, or
        /// returns null with no open project. It records the machine name and application info,
        /// plus plugin and microscope details when a microscope is connected. The same 1e-14 test
        /// as in NewAnnotation decides whether it is an area.
        /// </summary>
        public AnnotationLayer CreateAnnotationLayer(Position origin, SizeLength size, Angle layerRotation, string layerName, CreateAnnotationViewModel viewModel = null)
        {
            bool isArea = !(Decimal.DoubleEqualsWithDelta(size.Width.RawValue, 0, 1e-14) &&
                    Decimal.DoubleEqualsWithDelta(size.Height.RawValue, 0, 1e-14));

            using (DialogService.ShowWaitingDialog("Please wait", $"Creating {(isArea ? "area" : "site")}..."))
            {
                if (ProjectService.CurrentProject != null)
                {
                    AnnotationLayer annotationLayer;
                    lock (ProjectService.CurrentProject)
                    {
                        IViewerFontSettings viewerSettings =
                            MapsServices.GetService<IConfigurationService>().GetSettings<IViewerFontSettings>();
                        LayerGroup group = ProjectService.CurrentProject.GetCurrentLayerGroup();
                        annotationLayer = new AnnotationLayer
                        {
                            StagePosition = origin,
                            Size = size,
                            LayerRotation = layerRotation,
                            DisplayName = layerName,
                            IsArea = isArea,
                            Color = configurationService.GetSettings<IProjectSettings>().DefaultSiteColor.ToDrawingColor(),
                            FontFormat = new Maps.Common.Types.FontFormat(viewerSettings.FontFamily, viewerSettings.FontSize, viewerSettings.BoldText, viewerSettings.ItalicText)
                        };
                        ProjectService.CurrentProject.AssignUniqueLayerName(group, annotationLayer);
                        annotationLayer.MicroscopeData = new AnnotationLayerMicroscopeData
                        {
                            ComputerName = Environment.MachineName,
                            ApplicationVersion = PerseusApplication.PerseusApplicationInfo.Version
                        };              

                        if (PerseusApplication.ActiveMicroscopeManager != null && PerseusApplication.ActiveMicroscopeManager.IsConnected)
                        {
                            annotationLayer.MicroscopeData.PluginGuid = PerseusApplication.ActiveMicroscopeManager.PluginGuid;
                            annotationLayer.MicroscopeData.MicroscopeModel = PerseusApplication.ActiveMicroscopeManager.MicroscopeModel;
                            annotationLayer.MicroscopeData.MicroscopeVersion = PerseusApplication.ActiveMicroscopeManager.MicroscopeVersion;
                        }

                        // When the dialog asked for extra stage axes, the origin keeps the layer's
                        // own X, Y and R and takes Z and AT from the microscope. Each is taken
                        // only if the microscope has it and its option is visible and checked. A Z
                        // of exactly 0 is stored as 1 nm instead.
                        if (viewModel != null && viewModel.SomethingChecked)
                        {
                            Position originalOrigin = annotationLayer.StagePosition;
                            Position microscopeOrigin = PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.ToSal();

                            Position pzaOrigin = new Position(originalOrigin.X,
                                originalOrigin.Y,
                                microscopeOrigin.HasZ && viewModel.OriginZVisible && viewModel.OriginZChecked
                                    ? (Decimal.DoubleEqualsWithDelta(0, microscopeOrigin.Z.Value)
                                        // If the microscope supports Z, but the value is 0, something's wrong
                                        ? new Rendario.Common.Quantities.Length(1, Rendario.Common.Types.SIPrefix.Nano)
                                        : microscopeOrigin.Z)
                                    : null, originalOrigin.HasR ? originalOrigin.R : null,
                                microscopeOrigin.HasAT && viewModel.OriginATVisible && viewModel.OriginATChecked
                                    ? microscopeOrigin.AT
                                    : null);

                            annotationLayer.StagePosition = pzaOrigin;

                            // Focus is stored only for microscopes that can report it, and only
                            // when that option is visible and checked.
                            if (PerseusApplication.ActiveMicroscopeManager is IMicroscopeFocus microscopeFocus && viewModel.FocusVisible && viewModel.FocusChecked)
                            {
                                annotationLayer.MicroscopeData.Focus = microscopeFocus.GetCurrentFocus();
                            }
                        }
                        group.Layers.Add(annotationLayer);
                    }

                    SelectionServiceHandler.Select(annotationLayer);
                    return annotationLayer;
                }
            }
            return null;
        }

        #endregion

        #region SaveSelectedImageRaw
        public IMapsCommand SaveSelectedImageRawCommand { get; }
        #endregion

        #region GetSelectedArea Command
        public IMapsCommand GetSelectedImageAreaCommand { get; }
        #endregion

        #region
        public IMapsCommand AreaSelectionDoneCommand { get; }
        #endregion

        /// <summary>
        /// Defines when the state for the SaveSelectedImage command
        /// </summary>
        public bool SaveSelectedImageRawEnabled
        {
            get { return saveSelectedImageRawEnabled; }
            set
            {
                if (saveSelectedImageRawEnabled != value)
                {
                    saveSelectedImageRawEnabled = value;
                    OnPropertyChanged(nameof(SaveSelectedImageRawEnabled));
                }
            }
        }

        /// <summary>
        /// Finds the first free name in the project folder. The base name "image" has no numeric
        /// suffix, so counting starts at image_001, and the number goes up while a folder of that
        /// name or a file with any extension exists: if image_001.tif and image_002.png exist, the
        /// result is image_003. The returned path has no extension.
        /// </summary>
        private string IncrementFilename()
        {
            // Returns the same filename in the case with no conflicts.
            // From then, increment the index for each subsequent filename
            string test = "image.tif";

            string folder = ProjectService.CurrentProject.FileSystemLocation;

            // The automatic filename is essentially a copy of the built-in increment code, just with the extension in mind
            string filename = Path.GetFileNameWithoutExtension(test);

            #region Increment from MapsApplicationSettings

            string[] parts = filename.Split('_');

            int delimiterLength = 3;

            int nextNumber = 1;

            // A name ending in _<number> would continue from that number and keep its digit count,
            // so image_07 would become image_08.
            if (parts.Length > 1 && int.TryParse(parts[parts.Length - 1], out int lastPart))
            {
                delimiterLength = parts[parts.Length - 1].Length;
                nextNumber = lastPart + 1;
                Array.Resize(ref parts, parts.Length - 1);
                filename = String.Join("_", parts);
            }

            string testname = filename + "_" + nextNumber.ToString($"D{delimiterLength}");

            while (Directory.Exists(Path.Combine(folder, testname)) || Directory.GetFiles(folder, testname + ".*").Length > 0)
            {
                nextNumber++;
                testname = filename + "_" + nextNumber.ToString($"D{delimiterLength}");
            }
            #endregion

            return Path.Combine(folder, testname);
        }

        /// <summary>
        /// Walks groups recursively, skipping empty ones. For each large image, tile or pyramid
        /// layer that is visible, has visible parents and has a pyramid, it adds the part of the
        /// pyramid under the selection, unless that part lies wholly outside the image.
        /// </summary>
        private void AddAllLayerSelections(ILayerGroup layerGroup, Point location, SizeLength size, IList<LayerSelection> allSelections)
        {
            foreach (ILayer layer in layerGroup.Layers)
            {
                if (layer is ILayerGroup)
                {
                    if ((layer as ILayerGroup).Layers.Count > 0)
                    {
                        AddAllLayerSelections(layer as ILayerGroup, location, size, allSelections);
                    }
                }
                else if (layer is LargeImageLayer || layer is TileLayer || layer is ImagePyramidLayer)
                {
                    IVisibleLayer visibleLayer = layer as IVisibleLayer;
                    if (visibleLayer.Visible && visibleLayer.ParentVisible)
                    {
                        ImagePyramid pyramid = PerseusApplication.ImagePyramidManager.Get(visibleLayer.Guid);
                        if (pyramid != null)
                        {
                            PyramidSelection selection = GetPyramidSelection(pyramid, visibleLayer, location, size);
                            if (selection != null && !selection.IsEmpty)
                            {
                                allSelections.Add(new LayerSelection(visibleLayer, selection));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the longest top edge, in pyramid pixels, among all layers under the selection;
        /// corners (0, 0) and (300, 400) give 500. Measuring the edge length rather than its X span
        /// keeps a rotated layer from looking narrower. With no layer under the selection it
        /// returns 1024.
        /// </summary>
        private int GetIdealSelectionWidth(Point location, SizeLength size)
        {
            // For calculating the ideal width.
            IList<LayerSelection> pyramidSelections = new List<LayerSelection>();

            // Gather all the image pyramid data.
            foreach(LayerGroup layerGroup in DataProject.LayerGroups)
            {
                AddAllLayerSelections(layerGroup, location, size, pyramidSelections);
            }

            // Find the widest tile.
            // This way if a higher res tile is nested inside a lower res tile, we
            // won't underestimate the ideal save resolution entirely based on the
            // size of the lower res tile.

            int maxWidth = 0;

            foreach (LayerSelection selection in pyramidSelections)
            {
                double width = selection.PyramidSelection.PointTR.X - selection.PyramidSelection.PointTL.X;
                double height = selection.PyramidSelection.PointTR.Y - selection.PyramidSelection.PointTL.Y;

                int tempWidth = (int)Math.Ceiling(Math.Sqrt(width * width + height * height));

                if (tempWidth > maxWidth)
                {
                    maxWidth = tempWidth;
                }
            }

            if (maxWidth == 0)
            {
                // Default value.
                maxWidth = 1024;
            }

            return maxWidth;
        }

        /// <summary>
        /// Sizes the output like ViewerService_AreaSelectionMade, but hands the selection and size
        /// to OnRequestImageFromRegion. A null selection does nothing, and errors are logged and
        /// shown.
        /// </summary>
        private void GetImageFromSelectedArea(AreaSelectionEventArgs args)
        {
            try
            {
                if (args == null)
                    return;

                int imageWidth = GetIdealSelectionWidth(new Point(args.Location.X, args.Location.Y), args.Size);

                Size imageSize = new Size(imageWidth, imageWidth * args.ClientSelectionRectangle.Height / args.ClientSelectionRectangle.Width);
   
                OnRequestImageFromRegion(args, imageSize);
            }
            catch (Exception ex)
            {
                string message = "Failed to get image from selected area.";
                Log.Error(message, ex);
                DialogService.ShowUnexpectedError(message, ex, true);
            }
        }

        /// <summary>
        /// Selects MoveResize without telling the interaction service to cancel, then sets the flag
        /// back so later tool changes cancel again.
        /// </summary>
        private void ResetToolToDefault()
        {
            sendInteractionCancellation = false;
            CurrentTool = ViewerTool.MoveResize;
            sendInteractionCancellation = true;
        }

        /// <summary>
        /// Offers a free file name and the ideal width in a dialog. On OK it requests the save with
        /// the width the user chose and a height scaled by the on-screen selection's aspect ratio.
        /// Cancel does nothing, and errors are logged and shown.
        /// </summary>
        protected void SaveSelectedImageRaw(AreaSelectionEventArgs args)
        {
            try
            {
                if (args == null)
                    return;

                int imageWidth = GetIdealSelectionWidth(new Point(args.Location.X, args.Location.Y), args.Size);

                // Create the view model for the save image selection dialog.
                SaveImageSelectionViewModel selectionViewModel = new SaveImageSelectionViewModel(IncrementFilename(), imageWidth, args.Size);
                selectionViewModel.IsScaleBarVisible = true;

                var dialog = MapsServices.GetService<IDialogFactoryService>().CreateCustomContentDialog<SaveImageSelectionViewModel>("Save Selection Options", selectionViewModel, ButtonPreset.OkCancel, System.Windows.HorizontalAlignment.Right, true);
                dialog.AddCustomButton("OK", selectionViewModel.OKCommand, true, false, true, null, "MapsUIMapsUIIdentifiersDialogOkButton");
                dialog.AddCustomButton("Cancel", dialog.CancelCommand, true, true, true, null, "MapsUIMapsUIIdentifiersDialogCancelButton");

                dialog.ShowDialog();
                if (selectionViewModel.Result == Result.Ok)
                {
                    Size imageSize = new Size(selectionViewModel.ImageWidth, (selectionViewModel.ImageWidth * args.ClientSelectionRectangle.Height) / args.ClientSelectionRectangle.Width);
                    OnRequestSaveSelection(args, selectionViewModel.Filename, selectionViewModel.ImageFormat, imageSize, selectionViewModel.AddScaleBar);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in SaveSelectedImage", ex);
                DialogService.ShowUnexpectedError("Error saving image", ex, true);
            }
        }

        /// <summary>
        /// Get the selection rectangle and transformation points of the selected area on the pyramid.
        /// </summary>
        private PyramidSelection GetPyramidSelection(ImagePyramid pyramid, IVisibleLayer visibleLayer, Point location, SizeLength size)
        {
            // Maps the selected rectangle into the layer's pyramid pixels in three steps. It
            // rotates by the stage rotation minus the layer's stage rotation, undoes the layer
            // rotation about its transformed origin, then applies the inverse of the layer's
            // transform history. It returns null for a null layer.
            if (visibleLayer != null)
            {
                Angle stageRotation = CurrentStagePosition.HasR ? CurrentStagePosition.R.ToFeiType() : Angle.Empty;
                // have to adjust the angle of stageRotation with microscope stage rotation angle
                Matrix selectionTransform = new Matrix();                
                Angle tileRotation = stageRotation - visibleLayer.StagePosition.GetRotation();
                selectionTransform.Rotate(tileRotation.GetValue(AngleUnit.Degrees));
                Angle angleToRotate = visibleLayer.LayerRotation;
                var tileOrigin = visibleLayer.GetTransformedOrigin();
                selectionTransform.RotateAt(-angleToRotate.GetValue(AngleUnit.Degrees), tileOrigin.X.GetValue(), tileOrigin.Y.GetValue());

                Matrix tileTransform = visibleLayer.TransformHistory.Aggregate().Clone();
                tileTransform.Invert();

                Matrix selectionToTileTransform = new Matrix();                
                selectionToTileTransform.Append(selectionTransform);
                selectionToTileTransform.Append(tileTransform);

                // Define the points of the selection area.
                Point[] selectionPoints = new Point[4];

                // Corners of the selection, centred on location: location (0.01, 0.02) m with size
                // 0.002 x 0.004 m gives X from 0.009 to 0.011 and Y from 0.018 to 0.022.
                double left = location.X - size.Width.RawValue / 2d;
                double right = location.X + size.Width.RawValue / 2d;
                double bottom = location.Y + size.Height.RawValue / 2d;
                double top = location.Y - size.Height.RawValue / 2d;
                
                selectionPoints[0] = new Point(left, top);
                selectionPoints[1] = new Point(left, bottom);
                selectionPoints[2] = new Point(right, bottom);
                selectionPoints[3] = new Point(right, top);

                // Calculate the points relative to the tile.
                selectionToTileTransform.Transform(selectionPoints);

                // Calculate the bounding box.
                left = Math.Min(Math.Min(selectionPoints[0].X, selectionPoints[1].X), Math.Min(selectionPoints[2].X, selectionPoints[3].X));
                right = Math.Max(Math.Max(selectionPoints[0].X, selectionPoints[1].X), Math.Max(selectionPoints[2].X, selectionPoints[3].X));
                top = Math.Min(Math.Min(selectionPoints[0].Y, selectionPoints[1].Y), Math.Min(selectionPoints[2].Y, selectionPoints[3].Y));
                bottom = Math.Max(Math.Max(selectionPoints[0].Y, selectionPoints[1].Y), Math.Max(selectionPoints[2].Y, selectionPoints[3].Y));

                // Convert the bounding box coordinates relative to the image pyramid.
                FovRectangle visibleFov = visibleLayer.GetVisibleBounds();
                // Expressed as fractions of the layer's visible bounds, with X measured from the
                // left edge and Y from the top edge, then scaled by the pyramid size. With bounds
                // from 0 to 0.1 m and a 2000 pixel wide image, X = 0.025 m becomes 0.25 and then
                // pixel 500.
                left = (left - visibleFov.Left.Meters) / visibleFov.Width.Meters;
                right = (right - visibleFov.Left.Meters) / visibleFov.Width.Meters;
                top = (visibleFov.Top.Meters - top) / visibleFov.Height.Meters;
                bottom = (visibleFov.Top.Meters - bottom) / visibleFov.Height.Meters;

                left *= pyramid.ImageSize.Width;
                right *= pyramid.ImageSize.Width;
                top *= pyramid.ImageSize.Height;
                bottom *= pyramid.ImageSize.Height;

                // The corner points get the same mapping as the box, so the selection's rotated
                // outline is kept in pixels as well.
                for (int index = 0; index < 4; ++index)
                {
                    selectionPoints[index].X = (selectionPoints[index].X - visibleFov.Left.Meters) / visibleFov.Width.Meters;
                    selectionPoints[index].Y = (visibleFov.Top.Meters - selectionPoints[index].Y) / visibleFov.Height.Meters;

                    selectionPoints[index].X *= pyramid.ImageSize.Width;
                    selectionPoints[index].Y *= pyramid.ImageSize.Height;
                }

                Rectangle boundingBox = new Rectangle((int)Math.Round(left), (int)Math.Round(bottom), (int)Math.Round(right - left), (int)Math.Round(top - bottom));

                PyramidSelection pyramidSelection = new PyramidSelection()
                {
                    ImagePyramid = pyramid,
                    BoundingBox = boundingBox,
                    PointBL = new System.Drawing.Point((int)Math.Round(selectionPoints[0].X), (int)Math.Round(selectionPoints[0].Y)),
                    PointTL = new System.Drawing.Point((int)Math.Round(selectionPoints[1].X), (int)Math.Round(selectionPoints[1].Y)),
                    PointTR = new System.Drawing.Point((int)Math.Round(selectionPoints[2].X), (int)Math.Round(selectionPoints[2].Y))
                };

                // Set empty if not in range.
                pyramidSelection.IsEmpty = (boundingBox.Left >= pyramid.ImageSize.Width || boundingBox.Right <= 0 || boundingBox.Top >= pyramid.ImageSize.Height || boundingBox.Bottom <= 0);

                return pyramidSelection;
            }

            return null;
        }

        /// <summary>
        /// Returns the overlap area of the tile layer and the selection, or null when the two
        /// ranges don't overlap. Touching edges give an area of 0 rather than null.
        /// </summary>
        public double? Intersect(TileLayer tileLayer, AreaSelectionEventArgs selection)
        {
            double leftIntersect = Math.Max(tileLayer.Origin.X.Value, selection.Location.X);
            double rightIntersect = Math.Min(tileLayer.Origin.X.Value + tileLayer.TotalHfw.RawValue / 2d, selection.Location.X + selection.Size.Width.RawValue / 2d);

            double bottomIntersect = Math.Max(tileLayer.Origin.Y.Value, selection.Location.Y);
            double topIntersect = Math.Min(tileLayer.Origin.Y.Value + tileLayer.TotalHfw.RawValue / 2d, selection.Location.Y + selection.Size.Height.RawValue / 2d);


            if (rightIntersect >= leftIntersect && topIntersect >= bottomIntersect)
            {
                double width = rightIntersect - leftIntersect;
                double height = topIntersect - bottomIntersect;

                return width * height;                
            }

            return null;
        }


        /// <summary>
        /// False without a current tile layer. Otherwise it maps the selection onto that layer and
        /// applies the tile checks.
        /// </summary>
        private bool CanStitchSelection(AreaSelectionEventArgs args)
        {
            if (CurrentTileLayer != null)
            {
                TileLayerSelection selection = GetTileLayerSelection(CurrentTileLayer, args);
                return CanStitchSelection(selection, CurrentTileLayer);
            }

            return false;

        }

        /// <summary>
        /// With a reference plane of 0 or more, stitching needs at least one acquired and
        /// registered tile inside the selected rows and columns. With a negative reference plane,
        /// any selection that is not empty is accepted. A null or empty selection never qualifies.
        /// </summary>
        private bool CanStitchSelection(TileLayerSelection selection, TileLayer targetLayer)
        {
            if (selection != null && !selection.IsEmpty)
            {
                if (targetLayer.ReferencePlane >= 0)
                {
                    foreach (TileData tile in targetLayer.Tiles)
                    {
                        if (tile.Acquired && tile.RegistrationDetails.IsRegistered &&
                            tile.Column >= selection.MinColumn && tile.Column <= selection.MaxColumn &&
                            tile.Row >= selection.MinRow && tile.Row <= selection.MaxRow)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // No tiles effected.
                    return true;
                }
            }
            return false;
        }

        public IMapsCommand StitchSelectionCommand { get; }

        /// <summary>
        /// Checked again each time AreaSelection is set.
        /// </summary>
        private bool CanStitchSelectionCommandExecute()
        {
            return CanStitchSelection(AreaSelection);
        }

        /// <summary>
        /// Set from the stitching licence in the constructor.
        /// </summary>
        public bool StitchSelectionEnabled
        {
            get { return stitchSelectionEnabled; }
            set
            {
                if (stitchSelectionEnabled != value)
                {
                    stitchSelectionEnabled = value;
                    OnPropertyChanged(nameof(StitchSelectionEnabled));
                }
            }
        }

        /// <summary>
        /// Hiding the stitch tool while it is active switches to MoveResize, which also cancels the
        /// running interaction.
        /// </summary>
        public bool StitchSelectionVisible
        {
            get { return stitchSelectionVisible; }
            set
            {
                if (StitchSelectionVisible != value)
                {
                    stitchSelectionVisible = value;
                    if (CurrentTool == ViewerTool.StitchSelection && !stitchSelectionVisible)
                    {
                        CurrentTool = ViewerTool.MoveResize;
                    }
                    OnPropertyChanged(nameof(StitchSelectionVisible));
                }
            }
        }

        /// <summary>
        /// For layers with more than one plane, a dialog picks the plane; it shows numbers from 1
        /// and the value is turned back into an index, so 3 means plane index 2. Unaligned planes
        /// make the chosen plane the reference and align only it; aligned planes may align all
        /// planes. Single-plane layers use their first plane as the reference. Cancelling the
        /// dialog stops without a request.
        /// </summary>
        private void StitchSelection(AreaSelectionEventArgs args)
        {
            if (args == null)
                return;

            if (CurrentTileLayer != null)
            {

                TileLayerSelection selection = GetTileLayerSelection(CurrentTileLayer, args);

                if (CanStitchSelection(selection, CurrentTileLayer))
                {
                    int zIndex;
                    bool alignAllPlanes = false;
                    if (CurrentTileLayer.Planes > 1)
                    {
                        Length zSpacing = CurrentTileLayer.PlaneSpacing;
                        Length z0Position = CurrentTileLayer.FirstPlaneDistance;
                        int planes = CurrentTileLayer.Planes;

                        ZPlaneSelectViewModel zSelectViewModel =
                            new ZPlaneSelectViewModel(CurrentTileLayer, CurrentTileLayer.FirstPlaneIndex, planes, z0Position, zSpacing)
                            {
                                ZIndex = CurrentTileLayer.DisplayPlane + 1, // Make zIndex start at 1.
                                UseAllPlanesIsVisible = !CurrentTileLayer.PlanesUnaligned
                            };

                        if (ShowZPlaneSelectDialog(zSelectViewModel) != PromptResult.Ok)
                        {
                            return;
                        }
                        zIndex = zSelectViewModel.ZIndex - 1;

                        if (CurrentTileLayer.PlanesUnaligned)
                        {
                            if (zIndex != CurrentTileLayer.ReferencePlane)
                            {
                                CurrentTileLayer.ReferencePlane = zIndex;
                            }
                            alignAllPlanes = false;
                        }
                        else
                        {
                            alignAllPlanes = zSelectViewModel.UseAllPlanes;
                        }
                    }
                    else
                    {
                        zIndex = CurrentTileLayer.FirstPlaneIndex;
                        if (zIndex != CurrentTileLayer.ReferencePlane)
                        {
                            CurrentTileLayer.ReferencePlane = zIndex;
                        }
                    }

                    OnRequestAlignTiles(CurrentTileLayer, zIndex, selection, alignAllPlanes);
                }
            }
        }

        /// <summary>
        /// Maps the drawn polygon into the tile layer's frame and turns it into fractions of the
        /// layer bounds, then into rows and columns that are clamped to the grid and ordered. It
        /// returns null when the polygon doesn't touch the layer.
        /// </summary>
        private TileLayerSelection GetTileLayerSelection(TileLayer tileLayer, AreaSelectionEventArgs args)
        {
            if (tileLayer != null)
            {
                FovRectangle tileLayerFov = tileLayer.GetVisibleBounds();

                FovRectangle fovParam = GetFovFromPoints(GetReversePointsTransformationFromLayer(args.Polygon, tileLayer));
                // Takes over the layer's angle so both rectangles are compared in the same frame.
                fovParam.Angle = tileLayerFov.Angle;

                double left = (fovParam.Left.Meters - tileLayerFov.Left.Meters) / tileLayerFov.Width.Meters;
                double right = (fovParam.Right.Meters - tileLayerFov.Left.Meters) / tileLayerFov.Width.Meters;
                double top = -(fovParam.Top.Meters - tileLayerFov.Top.Meters) / tileLayerFov.Height.Meters;
                double bottom = -(fovParam.Bottom.Meters - tileLayerFov.Top.Meters) / tileLayerFov.Height.Meters;

                if (tileLayerFov.IntersectsWith(fovParam) || tileLayerFov.Contains(fovParam) || fovParam.Contains(tileLayerFov))
                {
                    TileLayerSelection tileLayerSelection = new TileLayerSelection
                    {
                        Left = (float)left,
                        Right = (float)right,
                        Top = (float)top,
                        Bottom = (float)bottom
                    };

                    // Calculate the step between the tiles, relative to the tile size.
                    double tileStepHorizontal = 0.01 * (100 - tileLayer.OverlapHorizontal.RawValue);

                    double tileStepVertical = 0.01 * (100 - tileLayer.OverlapVertical.RawValue);

                    // Span of the whole grid in tile widths: 10 % overlap gives a step of 0.9, so
                    // 5 columns span 0.9 * 4 + 1 = 4.6 tiles.
                    double horizontalTileBoundWidth = tileStepHorizontal * (tileLayer.Columns - 1) + 1;
                    double verticalTileBoundWidth = tileStepVertical * (tileLayer.Rows - 1) + 1;

                    left *= horizontalTileBoundWidth;
                    right *= horizontalTileBoundWidth;
                    top *= verticalTileBoundWidth;
                    bottom *= verticalTileBoundWidth;

                    // Convert the left, right, top and bottom values to row and column values.
                    double columnLeft = left / tileStepHorizontal;
                    // The left edge at fraction 0.5 of 4.6 tiles is 2.3 tiles, and 2.3 / 0.9 =
                    // 2.55 gives column 2. The right edge is counted back from the last column in
                    // the same way.
                    double columnRight = tileLayer.Columns - (horizontalTileBoundWidth - right) / tileStepHorizontal;
                    double rowTop = top / tileStepVertical;
                    double rowBottom = tileLayer.Rows - (verticalTileBoundWidth - bottom) / tileStepVertical;

                    // Round the values to whole numbers.
                    tileLayerSelection.MinColumn = Math.Min(Math.Max((int)columnLeft, 0), (int)tileLayer.Columns - 1);
                    tileLayerSelection.MaxColumn = Math.Min(Math.Max((int)columnRight, 0), (int)tileLayer.Columns - 1);

                    // Indexes are clamped into 0..Columns-1, and swapped if they came out
                    // reversed, so Min never exceeds Max.
                    if (tileLayerSelection.MinColumn > tileLayerSelection.MaxColumn)
                    {
                        int temp = tileLayerSelection.MinColumn;
                        tileLayerSelection.MinColumn = tileLayerSelection.MaxColumn;
                        tileLayerSelection.MaxColumn = temp;
                    }

                    tileLayerSelection.MinRow = Math.Min(Math.Max((int)rowTop, 0), (int)tileLayer.Rows - 1);
                    tileLayerSelection.MaxRow = Math.Min(Math.Max((int)rowBottom, 0), (int)tileLayer.Rows - 1);

                    if (tileLayerSelection.MinRow > tileLayerSelection.MaxRow)
                    {
                        int temp = tileLayerSelection.MinRow;
                        tileLayerSelection.MinRow = tileLayerSelection.MaxRow;
                        tileLayerSelection.MaxRow = temp;
                    }

                    return tileLayerSelection;
                }
            }

            return null;
        }
        #endregion

        #region AreaSelection

        /// <summary>
        /// Every set, even of the same value, refreshes whether saving and stitching can run.
        /// </summary>
        public virtual AreaSelectionEventArgs AreaSelection
        {
            get { return areaSelection; }
            set
            {
                areaSelection = value;

                SaveSelectedImageRawCommand.RaiseCanExecuteChanged();
                StitchSelectionCommand.RaiseCanExecuteChanged();

                OnPropertyChanged(nameof(AreaSelection));
            }
        }

        #endregion

        #region AddAreaOfInterest

        public IMapsCommand AddAreaOfInterestCommand { get; }

        /// <summary>
        /// Creates an annotation at the selection's centre and size with its viewer rotation. A
        /// zero-size selection becomes a site.
        /// </summary>
        private void AddAreaOfInterest(AreaSelectionEventArgs param)
        {
            NewAnnotation(param.Location, param.Size, param.ViewerRotation);
        }

        /// <summary>
        /// Set from the viewer drawing licence in the constructor.
        /// </summary>
        public bool AddAreaOfInterestEnabled
        {
            get { return addAreaOfInterestEnabled; }
            set
            {
                if (addAreaOfInterestEnabled != value)
                {
                    addAreaOfInterestEnabled = value;
                    OnPropertyChanged(nameof(AddAreaOfInterestEnabled));
                }
            }
        }

        #endregion

        #region ZoomToSelection

        public IMapsCommand ZoomToSelectionCommand { get; }

        /// <summary>
        /// This gets called when the user selects Zoom Area from the dialog.
        /// </summary>
        private void ZoomToSelection(AreaSelectionEventArgs param)
        {
            // The FOV takes the selection's size at its location. With a microscope, its angle is
            // the stage R, or 0 when R is absent, plus the viewer rotation.
            FovRectangle fov = FovRectangleFactory.Create(new PointLength(param.Location.X, param.Location.Y, LinearUnit.Meters), param.Size);

            if (PerseusApplication.ActiveMicroscopeManager != null)
            {
                fov.Angle = (PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault() + param.ViewerRotation.ToBaseType()).ToPluginType();
            }

            CurrentFieldOfView = fov;
        }
        #endregion

        #region AddTiles

        public IMapsCommand AddTilesCommand { get; }

        /// <summary>
        /// No size is passed, so the layer is created from a single point at the current viewer
        /// rotation.
        /// </summary>
        private void AddTiles(PointD location)
        {            
            CreateLayer(location, null, false, ViewerRotation);
        }

        private void AddTiles(AreaSelectionEventArgs e)
        {
            // Passes the drawn shape on: location, size, oval flag, the selection's own rotation
            // and its polygon, which can be null.
            CreateLayer(e.Location, e.Size, e.Oval, e.ViewerRotation, e.Polygon);
        }

        private void AddTiles(TileSetDrawnEventArgs e)
        {
            CreateLayer(e.Origin, e.Size, e.Oval, ViewerRotation, e.Polygon);
        }

        /// <summary>
        /// Set only by UpdateAddTiles, which combines licence, manager, project and hidden-group
        /// checks.
        /// </summary>
        public bool AddTilesEnabled
        {
            get { return addTileEnabled; }
            set
            {
                if (addTileEnabled != value)
                {
                    addTileEnabled = value;
                    OnPropertyChanged(nameof(AddTilesEnabled));
                }
            }
        }

        public bool AddNonSquareTilesEnabled
        {
            get { return addNonSquareTileEnabled; }
            set
            {
                if (addNonSquareTileEnabled != value)
                {
                    addNonSquareTileEnabled = value;
                    OnPropertyChanged(nameof(AddNonSquareTilesEnabled));
                }
            }
        }
        #endregion

        /// <summary>
        /// Set once by the constructor to the application's image pyramid manager.
        /// </summary>
        public IImagePyramidProvider ImagePyramidProvider
        {
            get { return imagePyramidProvider; }
            set
            {
                if (imagePyramidProvider != value)
                {
                    imagePyramidProvider = value;
                    OnPropertyChanged(nameof(ImagePyramidProvider));
                }
            }
        }

        /// <summary>
        /// A new stage position also re-reads the microscope FOV from the active manager.
        /// </summary>
        public Position CurrentStagePosition
        {
            get { return currentStagePosition; }
            set
            {
                if (currentStagePosition != value)
                {
                    currentStagePosition = value;

                    if (PerseusApplication.ActiveMicroscopeManager != null)
                    {
                        MicroscopeFieldOfView = PerseusApplication.ActiveMicroscopeManager.CurrentFov;
                    }

                    OnPropertyChanged(nameof(CurrentStagePosition));
                }
            }
        }

        /// <summary>
        /// A change is detected with Equals, so an equal rectangle from the microscope raises no
        /// notification. Two nulls are also treated as unchanged.
        /// </summary>
        public IFovRectangle MicroscopeFieldOfView
        {
            get { return microscopeFieldOfView; }
            set
            {
                if (microscopeFieldOfView == null && value == null || microscopeFieldOfView != null && value != null && microscopeFieldOfView.Equals(value))
                    return;

                microscopeFieldOfView = value;
                OnPropertyChanged(nameof(MicroscopeFieldOfView));
            }
        }

        /// <summary>
        /// Raises change notification on every assignment, even of the same instance.
        /// ShowFullStage, FlipFov, ZoomToSelection and the FOV handler all write here.
        /// </summary>
        public IFovRectangle CurrentFieldOfView
        {
            get { return currentFieldOfView; }

            set
            {
                currentFieldOfView = value;
                OnPropertyChanged(nameof(CurrentFieldOfView));
            }
        }

        /// <summary>
        /// Compared with object.Equals, so null and equal rectangles are handled without a separate
        /// null check.
        /// </summary>
        public FovRectangle ActualFieldOfView
        {
            get { return actualFieldOfView; }

            set
            {
                if (!Equals(actualFieldOfView, value))
                {
                    actualFieldOfView = value;
                    OnPropertyChanged(nameof(ActualFieldOfView));
                }
            }
        }

        public FovRectangle DerotatedActualFieldOfView
        {
            get { return derotatedActualFieldOfView; }

            set
            {
                derotatedActualFieldOfView = value;
                OnPropertyChanged(nameof(DerotatedActualFieldOfView));
            }
        }

        /// <summary>
        /// Two nulls are equal, a null is never equal to a value, and values match within 0.01
        /// degrees, so 10.004° and 10.01° are equal.
        /// </summary>
        private bool EqualAngles(Angle left, Angle right)
        {
            if (left == null)
            {
                return right == null;
            }

            if (right == null)
            {
                return (left == null);
            }

            return (Math.Abs(left.GetValue(AngleUnit.Degrees) - right.GetValue(AngleUnit.Degrees)) < 0.01);
        }

        #region ShapeRotation
        /// <summary>
        /// Changes under 0.01 degrees are ignored. A real change notifies bindings and fires
        /// MainViewerRotationAngleChangedHandler with the new angle.
        /// </summary>
        public Angle ViewerRotation
        {
            get { return viewerRotation; }
            set
            {
                if (!EqualAngles(viewerRotation, value))
                {
                    viewerRotation = value;
                    OnPropertyChanged("ViewerRotation");
                    OnMainViewerRotationAngleChanged(this, new SyncViewerRotationAngleEventArgs { Angle = value });
                }
            }
        }

        public event EventHandler<SyncViewerRotationAngleEventArgs> MainViewerRotationAngleChangedHandler;

        protected virtual void OnMainViewerRotationAngleChanged(ViewerControlViewModelBase sender, SyncViewerRotationAngleEventArgs eventArgs)
        {
            MainViewerRotationAngleChangedHandler?.Invoke(this, eventArgs);
        }
        #endregion

        #region stage rotation limits
        /// <summary>
        /// Changed only through SetViewerRotationLimits.
        /// </summary>
        public Angle MinViewerRotation
        {
            get { return minViewerRotation; }
            private set
            {
                if (minViewerRotation != value)
                {
                    minViewerRotation = value;
                    OnPropertyChanged(nameof(MinViewerRotation));
                }
            }
        }

        public Angle MaxViewerRotation
        {
            get { return maxViewerRotation; }
            private set
            {
                if (maxViewerRotation != value)
                {
                    maxViewerRotation = value;
                    OnPropertyChanged(nameof(MaxViewerRotation));
                }
            }
        }

        public void SetViewerRotationLimits(Angle minRotation, Angle maxRotation)
        {
            MinViewerRotation = minRotation ?? default(Angle);
            MaxViewerRotation = maxRotation ?? default(Angle);
        }

        #endregion

        /// <summary>
        /// Nullable equality compares the limits by value, so assigning equal limits raises no
        /// notification.
        /// </summary>
        public Limits<Position>? StageLimits
        {
            get { return stageLimits; }
            set
            {
                if (!(stageLimits.Equals(value)))
                {
                    stageLimits = value;
                    OnPropertyChanged(nameof(StageLimits));
                }
            }
        }

        /// <summary>
        /// Null when the microscope reports no diameter. ShowFullStage prefers it over the limits.
        /// </summary>
        public Length StageDiameter
        {
            get { return stageDiameter; }
            set
            {
                if (stageDiameter != value)
                {
                    stageDiameter = value;
                    OnPropertyChanged(nameof(StageDiameter));
                }
            }
        }

        public System.Windows.Media.Color CursorColor
        {
            get { return cursorColor; }
            set
            {
                if (cursorColor != value)
                {
                    cursorColor = value;
                    OnPropertyChanged(nameof(CursorColor));
                }
            }
        }

        public InputsProfil CurrentInputProfil
        {
            get { return currentInputProfil; }
            set
            {
                if (currentInputProfil != value)
                {
                    currentInputProfil = value;
                    OnPropertyChanged(nameof(CurrentInputProfil));
                }
            }
        }

        public int FontSize
        {
            get { return fontSize; }
            set
            {
                if (fontSize != value)
                {
                    fontSize = value;
                    OnPropertyChanged(nameof(FontSize));
                }
            }
        }

        public FontFamily FontFamily
        {
            get { return fontFamily; }
            set
            {
                if (fontFamily != value)
                {
                    fontFamily = value;
                    OnPropertyChanged(nameof(FontFamily));
                }
            }
        }

        public bool BoldText
        {
            get { return boldText; }
            set
            {
                if (value != boldText)
                {
                    boldText = value;
                    OnPropertyChanged(nameof(BoldText));
                }
            }
        }

        public bool ItalicText
        {
            get { return italicText; }
            set
            {
                if (value != italicText)
                {
                    italicText = value;
                    OnPropertyChanged(nameof(ItalicText));
                }
            }
        }

        /// <summary>
        /// Leaves the profile as it is when the configured index has no standard profile.
        /// </summary>
        private void UpdateCurrentInputProfil()
        {
            int profilIndex = configurationService.GetSettings<IViewerSettings>().InputsProfile;
            if (inputSettings.StandardInputs.ContainsKey(profilIndex))
                CurrentInputProfil = inputSettings.StandardInputs[profilIndex];
        }

        public Maps.Common.Services.ServiceContainer.IServiceContainer ServiceContainer
        {
            get { return serviceContainer; }
            private set { serviceContainer = value; }
        }

        public IPluginContainer PluginContainer
        {
            get { return pluginContainer; }
            private set { pluginContainer = value; }
        }

        /// <summary>
        /// Needed for area selections and tile resizing. ViewerService_AreaSelectionMade does
        /// nothing while it is null.
        /// </summary>
        public PerseusProject DataProject
        {
            get { return dataProject; }
            set
            {
                if (dataProject != value)
                {
                    dataProject = value;
                    OnPropertyChanged(nameof(DataProject));
                }
            }
        }

        /// <summary>
        /// Top-level layers that CenterOnAllData walks. It is null until a subclass fills it.
        /// </summary>
        public IList<ILayer> Data
        {
            get { return data; }
            set
            {
                if (data != value)
                {
                    data = value;
                    OnPropertyChanged(nameof(Data));
                }
            }
        }

        public bool DataIsDirty
        {
            get { return dataIsDirty; }
            set
            {
                if (dataIsDirty != value)
                {
                    dataIsDirty = value;
                    OnPropertyChanged(nameof(DataIsDirty));
                }

                // The counter goes up on every set, outside the change check, so even a repeated
                // true still signals a redraw.
                DirtyDataCounter++;
            }
        }

        public int DirtyDataCounter
        {
            get { return dirtyDataCounter; }
            set
            {
                if (dirtyDataCounter != value)
                {
                    dirtyDataCounter = value;
                    OnPropertyChanged(nameof(DirtyDataCounter));
                }
            }
        }

        public bool AnimationEnabled
        {
            get { return animationEnabled; }
            set
            {
                if (animationEnabled != value)
                {
                    animationEnabled = value;
                    OnPropertyChanged(nameof(AnimationEnabled));
                }
            }
        }

        /// <summary>
        /// Alignment point editing is on for every mode except None and Align.
        /// </summary>
        public AlignmentMode AlignmentMode
        {
            get { return alignmentMode; }

            set
            {
                if (alignmentMode != value)
                {
                    alignmentMode = value;

                    AlignmentEnabled = (alignmentMode != AlignmentMode.None && alignmentMode != AlignmentMode.Align);

                    OnPropertyChanged(nameof(AlignmentMode));
                }
            }
        }

        public bool AlignmentEnabled
        {
            get { return alignmentEnabled; }

            private set
            {
                if (alignmentEnabled != value)
                {
                    alignmentEnabled = value;
                    OnPropertyChanged(nameof(AlignmentEnabled));
                }
            }
        }

        public bool AlignmentPoint1Enabled
        {
            get
            {
                return alignmentPoint1Enabled;
            }

            set
            {
                if (alignmentPoint1Enabled != value)
                {
                    alignmentPoint1Enabled = value;
                    OnPropertyChanged(nameof(AlignmentPoint1Enabled));
                }
            }
        }

        public bool AlignmentPoint2Enabled
        {
            get
            {
                return alignmentPoint2Enabled;
            }

            set
            {
                if (alignmentPoint2Enabled != value)
                {
                    alignmentPoint2Enabled = value;
                    OnPropertyChanged(nameof(AlignmentPoint2Enabled));
                }
            }
        }

        public bool AlignmentPoint3Enabled
        {
            get
            {
                return alignmentPoint3Enabled;
            }

            set
            {
                if (alignmentPoint3Enabled != value)
                {
                    alignmentPoint3Enabled = value;
                    OnPropertyChanged(nameof(AlignmentPoint3Enabled));
                }
            }
        }

        /// <summary>
        /// Read by GetFovFromLayersAndAlignmentPts together with the layer corner points, and only
        /// while AlignmentPoint1Enabled is true.
        /// </summary>
        public Point AlignmentPoint1
        {
            get
            {
                return alignmentPoint1;
            }

            set
            {
                if (alignmentPoint1 != value)
                {
                    alignmentPoint1 = value;
                    OnPropertyChanged(nameof(AlignmentPoint1));
                }
            }
        }

        public Point AlignmentPoint2
        {
            get
            {
                return alignmentPoint2;
            }

            set
            {
                if (alignmentPoint2 != value)
                {
                    alignmentPoint2 = value;
                    OnPropertyChanged(nameof(AlignmentPoint2));
                }
            }
        }

        public Point AlignmentPoint3
        {
            get
            {
                return alignmentPoint3;
            }

            set
            {
                if (alignmentPoint3 != value)
                {
                    alignmentPoint3 = value;
                    OnPropertyChanged(nameof(AlignmentPoint3));
                }
            }
        }        

        /// <summary>
        /// A new tool notifies the interaction service, unless ResetToolToDefault has suppressed
        /// it, so an unfinished gesture ends. Choosing the ruler or angle tool again while it is
        /// active raises its clear counter instead.
        /// </summary>
        public ViewerTool CurrentTool
        {
            get { return currentTool; }
            set
            {
                if (currentTool != value)
                {
                    currentTool = value;

                    if (sendInteractionCancellation)
                    {
                        viewerInteractionService.NotifyCurrentViewerInteractionCancelled();
                    }

                    OnPropertyChanged(nameof(CurrentTool));
                }
                else if (currentTool == ViewerTool.Ruler)
                {
                    RulerClearCounter++;
                }
                else if (currentTool == ViewerTool.AngleMeasurement)
                {
                    AngleMeasurementClearCounter++;
                }
            }
        }

        /// <summary>
        /// Changed only when CurrentTool re-selects the ruler.
        /// </summary>
        public int RulerClearCounter
        {
            get { return rulerClearCounter; }
            set
            {
                if (rulerClearCounter != value)
                {
                    rulerClearCounter = value;
                    OnPropertyChanged(nameof(RulerClearCounter));
                }
            }
        }

        /// <summary>
        /// Changed only when CurrentTool re-selects the angle measurement tool.
        /// </summary>
        public int AngleMeasurementClearCounter
        {
            get { return angleMeasurementClearCounter; }
            set
            {
                if (angleMeasurementClearCounter != value)
                {
                    angleMeasurementClearCounter = value;
                    OnPropertyChanged(nameof(AngleMeasurementClearCounter));
                }
            }
        }

        /// <summary>
        /// Pairs a visible layer with the part of its pyramid under a selection.
        /// GetIdealSelectionWidth reads only the pyramid part.
        /// </summary>
        private class LayerSelection
        {
            public LayerSelection(IVisibleLayer layer, PyramidSelection pyramidSelection)
            {
                Layer = layer;
                PyramidSelection = pyramidSelection;
            }

            public IVisibleLayer Layer { get; private set; }

            public PyramidSelection PyramidSelection { get; private set; }
        }
    }
}
