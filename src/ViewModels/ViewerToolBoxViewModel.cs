/*
 * Defines the data types passed between viewer tools and their listeners (hit-test results,
 * selection and resize state, drawn-shape event arguments), plus a view model that decides which
 * viewer tools the toolbox may enable. The view model listens to the selection service, the main
 * window view model and the currently assigned viewer control view model. Every relevant change
 * funnels into UpdateState, which recomputes all the tool flags, and each flag raises
 * PropertyChanged only when its value actually changes. Choosing a tool goes through
 * SwitchToolCommand, which records a usage event when tracking is available and then raises
 * ToolSelected. Handlers attached in the constructor and in the ViewerControlViewModel setter are
 * detached again in OnDispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Maps.Common.Pyramid;
using Maps.Plugins.DataTypes.ResultTypes;
using Maps.Plugins.Interfaces.Services;
using Maps.Common.Services;
using System.Windows;
using System.ComponentModel;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Logging;
using Maps.UsageTracking;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Payload of ViewerToolBoxViewModel.ToolSelected, built in OnToolSelected with the tool the
    /// command received.
    /// </summary>
    public class ToolSelectedEventArgs : EventArgs
    {
        public ViewerTool ViewerTool { get; set; }
    }

    public class SyncViewerRotationAngleEventArgs : EventArgs
    {
        public Angle Angle { get; set; }
    }

    /// <summary>
    /// Plain settable result bag; nothing here computes or validates the values, so consistency
    /// between flags and positions is up to whoever fills it.
    /// </summary>
    public class HitTestResults
    {
        /// <summary>
        /// A single shared instance: its properties are settable and HitTiles is a live list, so
        /// any change made through Empty is seen by every other user of Empty.
        /// </summary>
        public static HitTestResults Empty = new HitTestResults();

        public bool InsideLayer { get; set; }
        /// <summary>
        ///  This returns the horizontal position [0,1] in the layers (non zoomed) coordinates.
        ///  So 1 = image width, 0.5 is middle horizontal of the layer, 0.3 = 30% (to the right)
        ///  of the image.
        /// </summary>
        public double NormalizedXPosInLayer { get; set; }

        public double NormalizedYPosInLayer { get; set; }

        public bool HitedLollipop { get; set; }

        public bool DragHandleHit { get; set; }

        public bool ZoomedWithinLayer { get; set; }

        public EdgeMode Edge { get; set; }

        public System.Windows.Point RotatedPoint { get; set; }

        public bool OverLayerSubRegion { get; set; }

        /// <summary>
        /// Getter-only and created empty with each instance, so callers add tiles to this list
        /// rather than assigning a new one.
        /// </summary>
        public List<HitTestTile> HitTiles { get; } = new List<HitTestTile>();
    }

    public class HitTestTile
    {
        /// <summary>
        /// Row and Column start at -1 and keep that value until a caller assigns a real tile
        /// position.
        /// </summary>
        public int Row { get; set; } = -1;
        public int Column { get; set; } = -1;
        public double NormalizedXPosInTile { get; set; }
        public double NormalizedYPosInTile { get; set; }

        public HitTestTile()
        {
        }
    }

    /// <summary>
    /// State to capture parameters when we resize
    /// </summary>
    public class PyramidSelection
    {
        /// <summary>
        /// Puts the selection into its empty state: no pyramid, an empty rectangle and all three
        /// corner points at the origin.
        /// </summary>
        public PyramidSelection()
        {
            ImagePyramid = null;
            BoundingBox = Rectangle.Empty;
            // Chained assignment, so PointTL, PointTR and PointBL all receive Point.Empty, which
            // is (0,0).
            PointTL = PointTR = PointBL = global::System.Drawing.Point.Empty;
            // IsEmpty is stored on its own and never derived from the other properties, so code
            // that fills the selection must also clear this flag itself.
            IsEmpty = true;
        }

        public ImagePyramid ImagePyramid { get; set; }
        public Rectangle BoundingBox { get; set; }
        public global::System.Drawing.Point PointTL { get; set; }
        public global::System.Drawing.Point PointTR { get; set; }
        public global::System.Drawing.Point PointBL { get; set; }
        public bool IsEmpty
        {
            get;
            set;
        }
    }

    /// <summary>
    /// The inputs are read-only after construction; Success is the only settable member, which lets
    /// the event handler report back whether the resize happened.
    /// </summary>
    public class ResizeTileLayerEventArgs : EventArgs
    {
        public ResizeTileLayerEventArgs(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
        {
            TileLayer = tileLayer;
            TotalFieldSize = totalFieldSize;
            Left = left;
            Up = up;
            // Starts false, so the raiser sees failure unless some handler explicitly sets it to
            // true.
            Success = false;
        }
        public TileLayer TileLayer { get; private set; }
        public SizeLength TotalFieldSize { get; private set; }
        public bool Left { get; private set; }
        public bool Up { get; private set; }
        public bool Success { get; set; }
    }

    public class TileSetDrawnEventArgs : EventArgs
    {
        public PointD Origin { get; private set; }

        public SizeLength Size { get; private set; }

        public bool Oval { get; private set; }

        public System.Windows.Point[] Polygon { get; private set; }

        /// <summary>
        /// The polygon is optional and stays null when the shape was given only by origin and size.
        /// </summary>
        public TileSetDrawnEventArgs(PointD origin, SizeLength size, bool oval, System.Windows.Point[] polygon = null)
        {
            Origin = origin;
            Size = size;
            Oval = oval;
            Polygon = polygon;
        }
    }

    public class AnnotationDrawnEventArgs : EventArgs
    {
        public PointD Origin { get; private set; }

        public SizeLength Size { get; private set; }

        public Angle ViewerRotation { get; private set; }

        public AnnotationDrawnEventArgs(PointD origin, SizeLength size, Angle rotation)
        {
            Origin = origin;
            Size = size;
            ViewerRotation = rotation;
        }
    }

    public class MeasurementDrawnEventArgs : EventArgs
    {
        /// <summary>
        /// The points list reference is stored as passed, so later changes the caller makes to that
        /// list show through Points.
        /// </summary>
        public MeasurementDrawnEventArgs(MeasurementType measurement, IList<PointLength> points, Angle rotation)
        {
            Measurement = measurement;
            Points = points;
            ViewerRotation = rotation;
        }

        /// <summary>
        /// the measurement type
        /// </summary>
        public MeasurementType Measurement
        {
            get;
            private set;
        }
        /// <summary>
        /// list of points that defines the measurement. 
        /// POINT: these are the actual, non rotated points based off the displayed viewer rotation angle
        /// </summary>
        public IList<PointLength> Points
        {
            get;
            private set;
        }

        /// <summary>
        /// viewer rotation angle applicable
        /// </summary>
        public Angle ViewerRotation
        {
            get;
            private set;
        }
    }

    public class AreaSelectionEventArgs : EventArgs
    {
        public ILayer ActiveLayer { get; private set; }

        public PointD Location { get; private set; }

        public SizeLength Size { get; private set; }

        public ILayerMgrInternal Mgr { get; private set; }

        public Rectangle Client { get; private set; }

        public global::System.Drawing.Point Point { get; private set; }

        public Rectangle ClientSelectionRectangle { get; private set; }

        public Angle ViewerRotation { get; private set; }

        public PointD DerotatedLocation { get; private set; }

        public bool Oval
        {
            get;
            private set;
        }

        public System.Windows.Point[] Polygon
        {
            get;
            private set;
        }

        /// <summary>
        /// Oval defaults to false and Polygon to null, so a plain rectangular selection needs only
        /// the leading arguments.
        /// </summary>
        public AreaSelectionEventArgs(ILayer activeLayer, PointD location, PointD derotatedLocation, SizeLength size, Rectangle clientSelectionRectangle, ILayerMgrInternal mgr, Rectangle client, global::System.Drawing.Point point,
            Angle viewerRotation, bool oval = false, System.Windows.Point[] polygon = null)
        {
            ActiveLayer = activeLayer;
            Location = location;
            DerotatedLocation = derotatedLocation;
            Size = size;
            Mgr = mgr;
            Client = client;
            Point = point;
            ClientSelectionRectangle = clientSelectionRectangle;
            Oval = oval;
            Polygon = polygon;
            ViewerRotation = viewerRotation;
        }

        public static AreaSelectionEventArgs Parse(string value)
        {
            return null;
        }
    }

    public class FreeHandSelectionEventArgs : EventArgs
    {
        public List<PointLength> Points { get; private set; }

        /// <summary>
        /// Stores the caller's list reference directly; the private setter only blocks
        /// reassignment, not edits to the list contents.
        /// </summary>
        public FreeHandSelectionEventArgs(List<PointLength> points)
        {
            Points = points;
        }
    }

    /// <summary>
    /// Exposes bindable enable and visibility flags for the viewer toolbox buttons and turns tool
    /// switch requests into the ToolSelected event.
    /// </summary>
    public class ViewerToolBoxViewModel : ViewModelBase, ILayerDependant
    {
        private readonly MainWindowViewModel mainWindowViewModel;
        private readonly ISelectionService selectionService;
        private readonly ILayersManagerService layersManagerService;
        /// <summary>
        /// Backing field for CurrentLayer; UpdateState reads selectionService.CurrentLayer for its
        /// hidden-group check, so this field only feeds the CurrentLayer property and
        /// GetCurrentLayerName.
        /// </summary>
        private ILayer currentLayer = null;
        private ViewerControlViewModelBase viewerControlViewModel = null;
        /// <summary>
        /// Backing fields for the toolbox flags; they are written through their properties, which
        /// UpdateState sets together on every recompute.
        /// </summary>
        private bool canSwitchTools;
        private bool canAddTilesTool;
        private bool canAddNonSquareTilesTool;
        private bool canAddAoiTool;
        private bool canAddLineTool;
        private bool addLineToolVisible;
        private bool canSaveImageTool;
        private bool canStitchSelectionTool;

        /// <summary>
        /// Resolved from MapsServices on every access instead of being cached, so each UpdateState
        /// call performs a fresh lookup.
        /// </summary>
        private IFeatureFlagsService FeatureFlagsService { get { return MapsServices.GetService<IFeatureFlagsService>(); } }
        /// <summary>
        /// Also looked up on each access; it may return null, which OnToolSelected checks before
        /// tracking.
        /// </summary>
        private IRevulyticsService revulyticsService => MapsServices.GetService<IRevulyticsService>();

        public IPerseusApplication Application { get; private set; }

        /// <summary>
        /// UpdateState runs at the end and reads
        /// mainWindowViewModel.ViewerControlViewModel.CurrentTool, so the main window view model
        /// must already have a viewer control view model when this is constructed.
        /// </summary>
        public ViewerToolBoxViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel, ISelectionService selectionService, ILayersManagerService layersManagerService)
        {
            this.Application = application;
            this.mainWindowViewModel = mainWindowViewModel;
            this.layersManagerService = layersManagerService;
            this.selectionService = selectionService;
            this.selectionService.SelectedLayersChanged += new EventHandler(SelectionService_SelectedLayersChanged);
            this.selectionService.CurrentLayerChanged += new EventHandler(SelectionService_CurrentLayerChanged);
            mainWindowViewModel.PropertyChanged += new PropertyChangedEventHandler(mainWindowViewModel_PropertyChanged);
            // The lambda casts the command parameter to ViewerTool, so binding the command with
            // any other parameter type throws when it executes.
            this.SwitchToolCommand = new MapsCommand(param => this.OnToolSelected((ViewerTool)param), nameof(this.SwitchToolCommand), false);

            // Computes the flags once up front so the bindings are correct before any change event
            // arrives.
            this.UpdateState();
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Removing a newly created delegate works because delegates compare equal when
                // their target and method match the ones added in the constructor.
                this.selectionService.SelectedLayersChanged -= new EventHandler(SelectionService_SelectedLayersChanged);
                this.selectionService.CurrentLayerChanged -= new EventHandler(SelectionService_CurrentLayerChanged);
                this.mainWindowViewModel.PropertyChanged -= new PropertyChangedEventHandler(mainWindowViewModel_PropertyChanged);
                if (this.viewerControlViewModel != null)
                {
                    this.viewerControlViewModel.PropertyChanged -= new PropertyChangedEventHandler(this.viewerControlViewModel_PropertyChanged);
                }
            }
            base.OnDispose(disposing);
        }

        /// <summary>
        /// Both selection events simply recompute all flags; neither handler inspects what changed.
        /// </summary>
        private void SelectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            this.UpdateState();
        }

        private void SelectionService_SelectedLayersChanged(object sender, EventArgs e)
        {
            this.UpdateState();
        }

        /// <summary>
        /// Unchanged assignments do nothing; on a change, UpdateState runs first, so any flag
        /// notifications fire before the CurrentLayer notification.
        /// </summary>
        public ILayer CurrentLayer
        {
            get { return this.currentLayer; }
            set
            {
                if (this.currentLayer != value)
                {
                    this.currentLayer = value;
                    this.UpdateState();
                    OnPropertyChanged(nameof(this.CurrentLayer));
                }
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, so only
        /// the currently assigned view model can trigger recomputes; assigning null leaves the
        /// flags limited only by CanSwitchTools.
        /// </summary>
        public ViewerControlViewModelBase ViewerControlViewModel
        {
            get { return this.viewerControlViewModel; }
            set
            {
                if (this.viewerControlViewModel != value)
                {
                    if (this.viewerControlViewModel != null)
                    {
                        this.viewerControlViewModel.PropertyChanged -= new PropertyChangedEventHandler(this.viewerControlViewModel_PropertyChanged);
                    }
                    this.viewerControlViewModel = value;
                    if (this.viewerControlViewModel != null)
                    {
                        this.viewerControlViewModel.PropertyChanged += new PropertyChangedEventHandler(this.viewerControlViewModel_PropertyChanged);
                    }
                    this.UpdateState();
                }
            }
        }

        /// <summary>
        /// Like the other flag properties, the setter raises PropertyChanged only when the value
        /// differs, so repeated UpdateState calls with the same outcome stay silent.
        /// </summary>
        public bool CanSwitchTools
        {
            get { return this.canSwitchTools; }
            set
            {
                if (this.canSwitchTools != value)
                {
                    this.canSwitchTools = value;
                    OnPropertyChanged(nameof(this.CanSwitchTools));
                }
            }
        }

        public bool CanAddTilesTool
        {
            get { return this.canAddTilesTool; }
            set
            {
                if (this.canAddTilesTool != value)
                {
                    this.canAddTilesTool = value;
                    OnPropertyChanged(nameof(this.CanAddTilesTool));
                }
            }
        }

        public bool CanAddNonSquareTilesTool
        {
            get { return this.canAddNonSquareTilesTool; }
            set
            {
                if (this.canAddNonSquareTilesTool != value)
                {
                    this.canAddNonSquareTilesTool = value;
                    OnPropertyChanged(nameof(this.CanAddNonSquareTilesTool));
                }
            }
        }

        public bool CanAddAoiTool
        {
            get { return this.canAddAoiTool; }
            set
            {
                if (this.canAddAoiTool != value)
                {
                    this.canAddAoiTool = value;
                    OnPropertyChanged(nameof(this.CanAddAoiTool));
                }
            }
        }

        public bool CanAddLineTool
        {
            get { return this.canAddLineTool; }
            set
            {
                if (this.canAddLineTool != value)
                {
                    this.canAddLineTool = value;
                    OnPropertyChanged(nameof(this.CanAddLineTool));
                }
            }
        }

        public bool AddLineToolVisible
        {
            get { return this.addLineToolVisible; }
            set
            {
                if (this.addLineToolVisible != value)
                {
                    this.addLineToolVisible = value;
                    OnPropertyChanged(nameof(this.AddLineToolVisible));
                }
            }
        }

        public bool CanSaveImageTool
        {
            get { return this.canSaveImageTool; }
            set 
            {
                if (this.canSaveImageTool != value)
                {
                    this.canSaveImageTool = value;
                    OnPropertyChanged(nameof(this.CanSaveImageTool));
                }
            }
        }

        public bool CanStitchSelectionTool
        {
            get { return this.canStitchSelectionTool; }
            set
            {
                if (this.canStitchSelectionTool != value)
                {
                    this.canStitchSelectionTool = value;
                    OnPropertyChanged(nameof(this.CanStitchSelectionTool));
                }
            }
        }

        /// <summary>
        /// Only the listed property names trigger a recompute; every other change on the viewer
        /// control view model is ignored.
        /// </summary>
        private void viewerControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(this.viewerControlViewModel.AlignmentMode):
                case nameof(this.viewerControlViewModel.CurrentTool):
                case nameof(this.viewerControlViewModel.AddTilesEnabled):
                case nameof(this.viewerControlViewModel.AddNonSquareTilesEnabled):
                case nameof(this.viewerControlViewModel.AddAreaOfInterestEnabled):
                case nameof(this.viewerControlViewModel.SaveSelectedImageRawEnabled):
                case nameof(this.viewerControlViewModel.StitchSelectionEnabled):
                    this.UpdateState();
                    break;
            }
        }

        /// <summary>
        /// Only a change to AlignmentInProgress matters here, because it is the only main window
        /// property UpdateState depends on.
        /// </summary>
        private void mainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.mainWindowViewModel.AlignmentInProgress))
            {
                this.UpdateState();
            }
        }

        /// <summary>
        /// CanSwitchTools is set first and every later flag reads it back, so this order matters.
        /// Example: with alignment in progress, CanSwitchTools becomes false and every Can flag
        /// below becomes false whatever the viewer reports; with no viewer control view model
        /// assigned, each of them simply copies CanSwitchTools.
        /// </summary>
        private void UpdateState()
        {
            this.CanSwitchTools = !this.mainWindowViewModel.AlignmentInProgress && (this.mainWindowViewModel.ViewerControlViewModel.CurrentTool != ViewerTool.AlignWorkflowLayer);
            // The tile and area tools also need the viewer's own enable flag and require that the
            // selection service's current layer is not inside a hidden group layer.
            this.CanAddTilesTool = this.CanSwitchTools && (this.ViewerControlViewModel == null || (this.ViewerControlViewModel.AddTilesEnabled && !layersManagerService.IsLayerInHiddenGroupLayer(selectionService.CurrentLayer)));
            this.CanAddNonSquareTilesTool = this.CanSwitchTools && (this.ViewerControlViewModel == null || (this.ViewerControlViewModel.AddNonSquareTilesEnabled && !layersManagerService.IsLayerInHiddenGroupLayer(selectionService.CurrentLayer)));
            this.CanAddAoiTool = this.CanSwitchTools && (this.ViewerControlViewModel == null || (this.ViewerControlViewModel.AddAreaOfInterestEnabled && !layersManagerService.IsLayerInHiddenGroupLayer(selectionService.CurrentLayer)));
            // The line tool is gated by the same AddAreaOfInterestEnabled flag and hidden-group
            // check as the area-of-interest tool.
            this.CanAddLineTool = this.CanSwitchTools && (this.ViewerControlViewModel == null || (this.ViewerControlViewModel.AddAreaOfInterestEnabled && !layersManagerService.IsLayerInHiddenGroupLayer(selectionService.CurrentLayer)));
            // Visibility comes only from the feature flag and does not depend on CanSwitchTools or
            // the current layer.
            this.AddLineToolVisible = FeatureFlagsService.IsFeatureSet(FeatureFlag.IsMeasureLineEnabled);
            // Saving and stitching depend on CanSwitchTools and the viewer flag alone; neither
            // checks whether the layer is in a hidden group.
            this.CanSaveImageTool = this.CanSwitchTools && (this.ViewerControlViewModel == null || this.ViewerControlViewModel.SaveSelectedImageRawEnabled);
            this.CanStitchSelectionTool = this.CanSwitchTools && (this.ViewerControlViewModel == null || this.ViewerControlViewModel.StitchSelectionEnabled);
        }

        /// <summary>
        /// Raised once per executed SwitchToolCommand, after the optional usage tracking.
        /// </summary>
        public event EventHandler<ToolSelectedEventArgs> ToolSelected;

        /// <summary>
        /// The tracking label is the tool name with "Switch" appended, so
        /// ViewerTool.AlignWorkflowLayer is recorded as "AlignWorkflowLayerSwitch" under the
        /// "ViewerTool" category.
        /// </summary>
        private void OnToolSelected(ViewerTool tool)
        {
            // Each read of revulyticsService performs a new service lookup; the null check skips
            // tracking when no tracking service is registered.
            if(revulyticsService != null)
            {
                revulyticsService.revulyticsSDK.TrackEvent("ViewerTool", tool.ToString()+"Switch", "");
            }
            // The null-conditional invoke makes the command harmless when nothing has subscribed
            // yet.
            this.ToolSelected?.Invoke(this, new ToolSelectedEventArgs() { ViewerTool = tool });
        }

        /// <summary>
        /// Returns null when no current layer has been assigned.
        /// </summary>
        public string GetCurrentLayerName()
        {
            return this.CurrentLayer?.DisplayName;
        }

        public IMapsCommand SwitchToolCommand { get; }
    }
}
