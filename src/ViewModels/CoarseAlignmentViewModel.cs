/*
 * Runs the coarse alignment step, in which up to three point pairs are placed: one point of each
 * pair in this view model and its partner in the main viewer. BeginAlignment chooses the layers to
 * align and the layers to align to, and seeds each pair from supplied mappings or from
 * field-of-view rectangles. It also sets which points, modes and mirror/swap actions are
 * available. EndAlignment either rolls back through Undo or passes the point list to
 * ApplyAlignmentAllLayers, and keeps the points so that Realign can reopen the step. Viewer
 * rotation is copied in both directions between the two view models while LinkViewerRotation is
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Plugins.ViewModels;
using Position = Rendario.Applications.SAL.Position;
using Angle = Rendario.Types.Angle;
using AngleUnit = Rendario.Types.AngleUnit;
using Length = Rendario.Common.Quantities.Length;

namespace Maps.UI.ViewModels
{
    public class CoarseAlignmentViewModel : AlignmentControlViewModelBase, ICoarseAlignmentStep
    {
        /// <summary>
        /// Stage positions that layers had before AlignLayer or RealignLayer shifted them directly;
        /// Undo writes them back. Because Dictionary.Add throws on a duplicate key, a layer can be
        /// shifted only once between clears by InitializeAlignmentMode or Undo.
        /// </summary>
        protected Dictionary<IVisibleLayer, Position> initialPositions = new Dictionary<IVisibleLayer, Position>();

        /// <summary>
        /// Point list captured after a successful EndAlignment; it stays null until one completes,
        /// and Realign uses that to choose between reopening with these points and a one-point
        /// default.
        /// </summary>
        private IList<PointMapping> previousPoints;

        private readonly ViewerControlViewModel mainViewerViewModel;

        /// <summary>
        /// Copied from BeginAlignment's setStatus; EndAlignment marks the project aligned only when
        /// this is true and the step was not cancelled.
        /// </summary>
        private bool setProjectAlignmentStatus = false;

        /// <summary>
        /// When false, one-point alignments skip the base implementation and only translate each
        /// layer's stage position.
        /// </summary>
        private bool usingTransformation;

        /// <summary>
        /// Layers being aligned; UpdateData reassigns this list to Data.
        /// </summary>
        private IList<ILayer> staleDataList;

        private bool linkViewerRotation = true;

        /// <summary>
        /// Turning the link on copies the main viewer's rotation at once, so both viewers start
        /// from the same angle before changes are mirrored.
        /// </summary>
        public bool LinkViewerRotation
        {
            get { return linkViewerRotation; }
            set
            {
                if (linkViewerRotation != value)
                {
                    linkViewerRotation = value;

                    if (value)
                        ViewerRotation = mainViewerViewModel.ViewerRotation;

                    OnPropertyChanged("LinkViewerRotation");
                }
            }
        }

        /// <summary>
        /// Set on every BeginAlignment call, even one that returns early, and passed on unchanged
        /// by Realign.
        /// </summary>
        public bool IsGlobalAlignment { get; private set; }

        private bool isOnePointAlignmentSelected;
        /// <summary>
        /// Selecting a mode sets the enabled state of points 2 and 3 in both view models;
        /// deselecting leaves those flags as they are, so the last selected mode decides them.
        /// </summary>
        public bool IsOnePointAlignmentSelected
        {
            get { return isOnePointAlignmentSelected; }
            set
            {
                if (isOnePointAlignmentSelected != value)
                {
                    isOnePointAlignmentSelected = value;

                    if (value)
                    {
                        AlignmentPoint2Enabled = mainViewerViewModel.AlignmentPoint2Enabled = false;
                        AlignmentPoint3Enabled = mainViewerViewModel.AlignmentPoint3Enabled = false;
                    }

                    OnPropertyChanged("IsOnePointAlignmentSelected");
                }
            }
        }

        private bool isTwoPointAlignmentSelected;
        public bool IsTwoPointAlignmentSelected
        {
            get { return isTwoPointAlignmentSelected; }
            set
            {
                if (isTwoPointAlignmentSelected != value)
                {
                    isTwoPointAlignmentSelected = value;

                    if (value)
                    {
                        AlignmentPoint2Enabled = mainViewerViewModel.AlignmentPoint2Enabled = true;
                        AlignmentPoint3Enabled = mainViewerViewModel.AlignmentPoint3Enabled = false;
                    }
                    
                    OnPropertyChanged("IsTwoPointAlignmentSelected");
                }
            }
        }

        private bool isThreePointAlignmentSelected;
        public bool IsThreePointAlignmentSelected
        {
            get { return isThreePointAlignmentSelected; }
            set
            {
                if (isThreePointAlignmentSelected != value)
                {
                    isThreePointAlignmentSelected = value;

                    if (value)
                    {
                        AlignmentPoint2Enabled = mainViewerViewModel.AlignmentPoint2Enabled = true;
                        AlignmentPoint3Enabled = mainViewerViewModel.AlignmentPoint3Enabled = true;
                    }

                    OnPropertyChanged("IsThreePointAlignmentSelected");
                }
            }
        }

        private bool canPlacePoints;
        public bool CanPlacePoints
        {
            get { return canPlacePoints; }
            set
            {
                if (canPlacePoints != value)
                {
                    canPlacePoints = value;
                    OnPropertyChanged("CanPlacePoints");
                }
            }
        }

        public ICommand SwapStageAxesCommand { get; }
        public ICommand MirrorStageAxisVerticalCommand { get; }
        public ICommand MirrorStageAxisHorizontalCommand { get; }
        public ICommand MirrorImageVerticalCommand { get; }
        public ICommand MirrorImageHorizontalCommand { get; }
        public ICommand PlacePoint1Command { get; }
        public ICommand PlacePoint2Command { get; }
        public ICommand PlacePoint3Command { get; }
        public ICommand PlacePoint1aCommand { get; }
        public ICommand PlacePoint2aCommand { get; }
        public ICommand PlacePoint3aCommand { get; }
        
        private bool onePointAlignmentActive = true;
        /// <summary>
        /// Unlike the selection properties, these availability flags raise PropertyChanged on every
        /// set, even when the value does not change.
        /// </summary>
        public bool OnePointAlignmentActive
        {
            get { return onePointAlignmentActive; }
            set
            {
                onePointAlignmentActive = value;
                OnPropertyChanged("OnePointAlignmentActive");
            }
        }

        private bool twoPointAlignmentActive = true;
        public bool TwoPointAlignmentActive
        {
            get { return twoPointAlignmentActive; }
            set
            {
                twoPointAlignmentActive = value;
                OnPropertyChanged("TwoPointAlignmentActive");
            }
        }

        private bool threePointAlignmentActive = true;
        public bool ThreePointAlignmentActive
        {
            get { return threePointAlignmentActive; }
            set
            {
                threePointAlignmentActive = value;
                OnPropertyChanged("ThreePointAlignmentActive");
            }
        }

        private bool canMirrorStageAxis = true;
        public bool CanMirrorStageAxis
        {
            get { return canMirrorStageAxis; }
            set
            {
                canMirrorStageAxis = value;
                OnPropertyChanged("CanMirrorStageAxis");
            }
        }

        private bool canMirrorImage = true;
        public bool CanMirrorImage
        {
            get { return canMirrorImage; }
            set
            {
                canMirrorImage = value;
                OnPropertyChanged("CanMirrorImage");
            }
        }

        private bool canSwapAxes = true;
        public bool CanSwapStageAxes
        {
            get { return canSwapAxes; }
            set
            {
                canSwapAxes = value;
                OnPropertyChanged("CanSwapStageAxes");
            }
        }

        /// <summary>
        /// Returns the main viewer's point 1 minus this view model's point 1. For example, a local
        /// point of (2, 3) and a main viewer point of (5, 1) give a shift of (3, -2).
        /// </summary>
        public Point GetOnePointShift()
        {
            Point globalPt = this.AlignmentPoint1;
            Point projectPt = this.mainViewerViewModel.AlignmentPoint1;
            double shiftX = projectPt.X - globalPt.X;
            double shiftY = projectPt.Y - globalPt.Y;
            return new Point(shiftX, shiftY);
        }

        /// <summary>
        /// Subscribes to its own PropertyChanged and to the main viewer's rotation event; OnDispose
        /// removes both handlers.
        /// </summary>
        public CoarseAlignmentViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
            : base(perseusApplication, mainViewModel)
        {
            this.CanPlacePoints = true;
            mainViewerViewModel = mainViewModel.ViewerControlViewModel;

            PropertyChanged += OnPropertyChanged;
            mainViewerViewModel.MainViewerRotationAngleChangedHandler += MainViewerRotationAngleChanged;

            SwapStageAxesCommand = new MapsCommand(_ => this.SwapStageAxes(), "SwapStageAxesCommand", false);
            MirrorStageAxisVerticalCommand = new MapsCommand(_ => this.MirrorStageAxisVertical(), "MirrorStageAxisVerticalCommand", false);
            MirrorStageAxisHorizontalCommand = new MapsCommand(_ => this.MirrorStageAxisHorizontal(), "MirrorStageAxisHorizontalCommand", false);
            MirrorImageVerticalCommand = new MapsCommand(_ => this.MirrorImageVertical(), "MirrorImageVerticalCommand", false);
            MirrorImageHorizontalCommand = new MapsCommand(_ => this.MirrorImageHorizontal(), "MirrorImageHorizontalCommand", false);
            PlacePoint1Command = new MapsCommand(this.PlacePoint1, "PlacePoint1", false);
            PlacePoint2Command = new MapsCommand(this.PlacePoint2, "PlacePoint2", false);
            PlacePoint3Command = new MapsCommand(this.PlacePoint3, "PlacePoint3", false);
            PlacePoint1aCommand = new MapsCommand(this.PlacePoint1a, "PlacePoint1a", false);
            PlacePoint2aCommand = new MapsCommand(this.PlacePoint2a, "PlacePoint2a", false);
            PlacePoint3aCommand = new MapsCommand(this.PlacePoint3a, "PlacePoint3a", false);
        }

        /// <summary>
        /// Detaching from the main viewer's event matters because that event holds a reference to
        /// this instance for as long as the subscription exists.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                mainViewerViewModel.MainViewerRotationAngleChangedHandler -= MainViewerRotationAngleChanged;
                PropertyChanged -= OnPropertyChanged;
            }
            base.OnDispose(disposing);
        }

        /// <summary>
        /// Swaps axes on each IVisibleLayer in Data and skips other items, then swaps the field of
        /// view once for the whole set.
        /// </summary>
        private void SwapStageAxes()
        {
            foreach (object layer in this.Data)
            {
                if (layer is IVisibleLayer)
                {
                    var visibleLayer = (IVisibleLayer)layer;
                    this.SwapStageAxes(visibleLayer);
                }
            }
            this.SwapStageAxesInFov();
        }

        /// <summary>
        /// Restores Data to the list chosen by the last BeginAlignment.
        /// </summary>
        protected override void UpdateData()
        {
            Data = this.staleDataList;
        }

        /// <summary>
        /// Wrapper method for the constructor for use of the plugin architecture.
        /// </summary>
        /// <param name="mainViewModel">Main view model.</param>
        /// <param name="application">Perseus application instance.</param>
        public static CoarseAlignmentViewModel CreateCoarseAlignmentViewModel(IPerseusApplication application,
                                                                             MainWindowViewModel mainViewModel)
        {
            return new CoarseAlignmentViewModel(application, mainViewModel);
        }

        /// <summary>
        /// Reverts the shifts and transforms recorded since alignment began; unless cancelled, it
        /// reopens the step through Realign with the given layers.
        /// </summary>
        public void ReturnFromFine(IList<ILayer> layers, bool cancelled = false, bool applyingTransformation = true)
        {
            this.Undo();

            if (!cancelled)
            {
                this.Realign(layers, applyingTransformation);
            }
        }

        public void BeginAlignment(IList<ILayer> targetLayers, int numPoints, IList<PointMapping> points, bool setStatus, bool applyingTransformation = true, bool isGlobalAlignment = false, IList<ILayer> layersToAlignTo = null)
        {
            this.IsGlobalAlignment = isGlobalAlignment;

            // Without a project, only IsGlobalAlignment has been set and nothing else is
            // configured.
            if (ProjectService.CurrentProject == null)
                return;

            this.staleDataList = targetLayers;

            // A null target list means every layer that FillStaleList collects from all layer
            // groups is aligned.
            if (staleDataList == null)
            {
                this.staleDataList = new List<ILayer>();
                foreach (LayerGroup group in ProjectService.CurrentProject.LayerGroups)
                    FillStaleList(this.staleDataList, group);
            }

            usingTransformation = applyingTransformation;
            DataProject = ProjectService.CurrentProject;
            Data = this.staleDataList;
            // Mirroring, swapping and the two- and three-point modes are offered only when a
            // transformation is applied; otherwise only a one-point shift is possible.
            CanSwapStageAxes = CanMirrorStageAxis = CanMirrorImage = applyingTransformation;
            OnePointAlignmentActive = true;
            TwoPointAlignmentActive = applyingTransformation;
            ThreePointAlignmentActive = applyingTransformation;

            // Clears the undo records, so a later Undo reverts only changes made from here on.
            InitializeAlignmentMode(numPoints, AlignmentMode.Global);

            // The main viewer is told to ignore the layers being aligned.
            mainViewerViewModel.LayerIgnoreList = this.staleDataList;
            setProjectAlignmentStatus = setStatus;

            FovRectangle currentProjectRect = this.TryGetFovFromVisibleLayers(this.staleDataList);

            // By default the targets are the direct layers of each group that are not being
            // aligned and not hidden in the tree view.
            if (layersToAlignTo == null)
            {
                var alignToList = new List<ILayer>();
                foreach (LayerGroup group in ProjectService.CurrentProject.LayerGroups)
                {
                    alignToList.AddRange(group.Layers.Where(layer => !this.staleDataList.Contains(layer) && !layer.HiddenInTreeview));
                }
                layersToAlignTo = alignToList;
            }

            // With nothing else to align to, the layers being aligned serve as their own
            // reference.
            if (layersToAlignTo.Count == 0)
            {
                layersToAlignTo = staleDataList;
            }

            var layersToAlignToFov = this.TryGetFovFromVisibleLayers(layersToAlignTo);
            var currentMecaRect = this.TryGetFovFromVisibleLayers(this.staleDataList);

            // A supplied mapping's ReferenceD goes to this view model and its MicroscopeD to the
            // main viewer; pairs missing from a short list fall back to rectangle defaults.
            if (points != null && points.Count > 0)
            {
                AlignmentPoint1 = new Point(points[0].ReferenceD.X, points[0].ReferenceD.Y);
                mainViewerViewModel.AlignmentPoint1 = new Point(points[0].MicroscopeD.X, points[0].MicroscopeD.Y);
            }
            else
            {
                // Default points sit at the rectangle's X and Y, half the width along X, and half
                // the height along Y. For a rectangle with X 0, Y 0, width 10 and height 4 they
                // are (0,0), (5,0) and (0,2).
                AlignmentPoint1 = new Point(currentProjectRect.X.Meters, 
                    currentProjectRect.Y.Meters);
                // The main viewer uses the align-to layers' rectangle when transforming, and
                // otherwise the rectangle of the layers being aligned.
                mainViewerViewModel.AlignmentPoint1 = applyingTransformation ? new Point(layersToAlignToFov.X.Meters,
                    layersToAlignToFov.Y.Meters) : new Point(currentMecaRect.X.Meters,
                    currentMecaRect.Y.Meters);
            }
            if (points != null && points.Count > 1)
            {
                AlignmentPoint2 = new Point(points[1].ReferenceD.X, points[1].ReferenceD.Y);
                mainViewerViewModel.AlignmentPoint2 = new Point(points[1].MicroscopeD.X, points[1].MicroscopeD.Y);
            }
            else
            {
                AlignmentPoint2 = new Point(currentProjectRect.X.Meters + currentProjectRect.Width.Meters / 2, 
                    currentProjectRect.Y.Meters);
                mainViewerViewModel.AlignmentPoint2 = applyingTransformation ? new Point(layersToAlignToFov.X.Meters + layersToAlignToFov.Width.Meters / 2,
                    layersToAlignToFov.Y.Meters) : new Point(currentMecaRect.X.Meters + currentMecaRect.Width.Meters / 2,
                    currentMecaRect.Y.Meters);
            }
            if (points != null && points.Count > 2)
            {
                AlignmentPoint3 = new Point(points[2].ReferenceD.X, points[2].ReferenceD.Y);
                mainViewerViewModel.AlignmentPoint3 = new Point(points[2].MicroscopeD.X, points[2].MicroscopeD.Y);
            }
            else
            {
                AlignmentPoint3 = new Point(currentProjectRect.X.Meters, currentProjectRect.Y.Meters + currentProjectRect.Height.Meters / 2);
                mainViewerViewModel.AlignmentPoint3 = applyingTransformation ? new Point(layersToAlignToFov.X.Meters,
                    layersToAlignToFov.Y.Meters + layersToAlignToFov.Height.Meters / 2) : new Point(currentMecaRect.X.Meters,
                    currentMecaRect.Y.Meters + currentMecaRect.Height.Meters / 2);
            }

            // Frames each viewer on its own layers and points; the main viewer shows the align-to
            // layers only when transforming.
            this.CenterOnFovAndAlignmentPts(this.staleDataList);
            mainViewerViewModel.CenterOnFovAndAlignmentPts(applyingTransformation ? layersToAlignTo : this.staleDataList);
        }

        /// <summary>
        /// Resets the main viewer first so that it stops showing points and ignoring layers
        /// whatever the outcome.
        /// </summary>
        public void EndAlignment(bool cancelled)
        {
            mainViewerViewModel.AlignmentMode = AlignmentMode.None;
            mainViewerViewModel.AlignmentPoint1Enabled = false;
            mainViewerViewModel.AlignmentPoint2Enabled = false;
            mainViewerViewModel.AlignmentPoint3Enabled = false;
            mainViewerViewModel.LayerIgnoreList = null;

            if (cancelled)
            {
                Undo();
            }
            else
            {
                // The point list is read again after it has been applied, and that later reading
                // is what Realign reuses.
                var pointList = GetPointList();
                ApplyAlignmentAllLayers(pointList, null);
                previousPoints = GetPointList();

                if (setProjectAlignmentStatus)
                {
                    ProjectService.CurrentProject.SetAlignedStatus();
                }
            }

            // Clears the working state; the flags restored below are changed again by the next
            // BeginAlignment.
            Data = null;
            DataProject = null;
            CurrentLayer = null;
            AlignmentMode = AlignmentMode.None;
            AlignmentPoint1Enabled = false;
            AlignmentPoint2Enabled = false;
            AlignmentPoint3Enabled = false;
            CanMirrorStageAxis = true;
            TwoPointAlignmentActive = true;
            ThreePointAlignmentActive = true;
        }

        /// <summary>
        /// With a transformation or more than one point, the base implementation runs. Otherwise
        /// the layer's stage position is moved by the matrix offset and its old position recorded
        /// for Undo. For example, a position of (1, 2) with offset (0.5, -1) becomes (1.5, 1).
        /// </summary>
        protected override void AlignLayer(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            if (this.usingTransformation || points.Count > 1)
            {
                base.AlignLayer(layer, transform, description, points);
            }
            else
            {
                initialPositions.Add(layer, layer.StagePosition);

                PointD shift = new PointD(transform.OffsetX, transform.OffsetY);

                PointD newPos = new PointD((double)(Quantity)layer.StagePosition.X, (double)(Quantity)layer.StagePosition.Y) + shift;
                Position newStagePosition = layer.StagePosition;
                newStagePosition.X = new Length(newPos.X);
                newStagePosition.Y = new Length(newPos.Y);
                layer.StagePosition = newStagePosition;
            }
        }

        /// <summary>
        /// Follows the same rule as AlignLayer: the base implementation runs unless this is a
        /// one-point shift without transformation, which moves the stage position directly and
        /// records it for Undo.
        /// </summary>
        protected override void RealignLayer(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            if (this.usingTransformation || points.Count > 1)
            {
                base.RealignLayer(layer, transform, description, points);
            }
            else
            {
                initialPositions.Add(layer, layer.StagePosition);

                PointD shift = new PointD(transform.OffsetX, transform.OffsetY);
                PointD newPos = new PointD((double)(Quantity)layer.StagePosition.X, (double)(Quantity)layer.StagePosition.Y) + shift;
                Position newStagePosition = layer.StagePosition;
                newStagePosition.X = new Length(newPos.X);
                newStagePosition.Y = new Length(newPos.Y);
                layer.StagePosition = newStagePosition;
            }
        }

        /// <summary>
        /// Mirrors each visible layer, then flips the field of view with the opposite factor pair
        /// to the horizontal version.
        /// </summary>
        private void MirrorStageAxisVertical()
        {
            foreach (object layer in this.Data)
            {
                if (layer is IVisibleLayer)
                {
                    var visibleLayer = (IVisibleLayer)layer;
                    this.MirrorStageAxisVertical(visibleLayer);
                }
            }

            this.FlipFov(1, -1);
        }

        private void MirrorStageAxisHorizontal()
        {
            foreach (object layer in this.Data)
            {
                if (layer is IVisibleLayer)
                {
                    var visibleLayer = (IVisibleLayer)layer;
                    this.MirrorStageAxisHorizontal(visibleLayer);
                }
            }

            this.FlipFov(-1, 1);
        }

        /// <summary>
        /// Mirrors only the layer images; unlike the stage-axis versions, the field of view is left
        /// unchanged.
        /// </summary>
        private void MirrorImageVertical()
        {
            foreach (object layer in this.Data)
            {
                if (layer is IVisibleLayer)
                {
                    var visibleLayer = (IVisibleLayer)layer;
                    this.MirrorImageVertical(visibleLayer);
                }
            }
        }

        private void MirrorImageHorizontal()
        {
            foreach (object layer in this.Data)
            {
                if (layer is IVisibleLayer)
                {
                    var visibleLayer = (IVisibleLayer)layer;
                    this.MirrorImageHorizontal(visibleLayer);
                }
            }
        }

        /// <summary>
        /// Follows the main viewer's angle only while linked, and ignores differences of 0.01
        /// degrees or less so that a matching angle is not written back. For example, 45.005
        /// against 45 is ignored and 45.02 is applied.
        /// </summary>
        private void MainViewerRotationAngleChanged(object sender, SyncViewerRotationAngleEventArgs eventArgs)
        {
            if (LinkViewerRotation)
            {
                var angleInDeg = ViewerRotation.GetValue(AngleUnit.Degrees);
                var newAngleInDeg = eventArgs.Angle.GetValue(AngleUnit.Degrees);

                if (Math.Abs(angleInDeg - newAngleInDeg) > 0.01)
                {
                    ViewerRotation = new Angle(newAngleInDeg, AngleUnit.Degrees);
                }
            }
        }

        /// <summary>
        /// The base reaction to main viewer rotation is suppressed while the viewers are unlinked.
        /// </summary>
        protected override void OnMainViewerRotationAngleChanged(ViewerControlViewModelBase sender, SyncViewerRotationAngleEventArgs eventArgs)
        {
            if (LinkViewerRotation)
            {
                base.OnMainViewerRotationAngleChanged(sender, eventArgs);
            }
        }

        /// <summary>
        /// Pushes this view model's rotation to the main viewer while linked, which completes the
        /// two-way link with MainViewerRotationAngleChanged.
        /// </summary>
        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (LinkViewerRotation && e.PropertyName == nameof(ViewerRotation))
            {
                mainViewerViewModel.ViewerRotation = this.ViewerRotation;
            }
        }

        /// <summary>
        /// The parameter must be a string, since the cast throws otherwise. Commands 1 to 3 move
        /// this view model's points, and the "a" commands move the matching main viewer points.
        /// </summary>
        void PlacePoint1(object cmdParam)
        {
            var p = ParseCommandParameter((string)cmdParam);
            this.AlignmentPoint1 = new Point(p.X, p.Y);
        }

        void PlacePoint2(object cmdParam)
        {
            var p = ParseCommandParameter((string)cmdParam);
            this.AlignmentPoint2 = new Point(p.X, p.Y);
        }

        void PlacePoint3(object cmdParam)
        {
            var p = ParseCommandParameter((string)cmdParam);
            this.AlignmentPoint3 = new Point(p.X, p.Y);
        }

        void PlacePoint1a(object cmdParam)
        {
            var p = ParseCommandParameter((string)cmdParam);
            mainViewerViewModel.AlignmentPoint1 = new Point(p.X, p.Y);
        }

        void PlacePoint2a(object cmdParam)
        {
            var p = ParseCommandParameter((string)cmdParam);
            mainViewerViewModel.AlignmentPoint2 = new Point(p.X, p.Y);
        }

        void PlacePoint3a(object cmdParam)
        {
            var p = ParseCommandParameter((string)cmdParam);
            mainViewerViewModel.AlignmentPoint3 = new Point(p.X, p.Y);
        }

        /// <summary>
        /// Reopens with the last completed points and count, setting the project status again. If
        /// none exist, it opens a one-point default that does not set the status.
        /// </summary>
        private void Realign(IList<ILayer> layers, bool applyingTransformation)
        {
            if (previousPoints != null)
            {
                BeginAlignment(layers, previousPoints.Count, previousPoints, true, applyingTransformation, this.IsGlobalAlignment);
            }
            else
            {
                BeginAlignment(layers, 1, null, false, applyingTransformation, this.IsGlobalAlignment);
            }
        }

        /// <summary>
        /// Points 2 and 3 are enabled for counts above 1 and 2. A count of 2, for example, enables
        /// point 2 and selects two-point mode. Counts outside 1 to 3 select no mode but still
        /// enable point 1.
        /// </summary>
        private void InitializeAlignmentMode(int numAlignmentPoints, AlignmentMode mode)
        {
            cancelHistory.Clear();
            initialPositions.Clear();
            AlignmentMode = mode;

            AlignmentPoint1Enabled = true;
            AlignmentPoint2Enabled = (numAlignmentPoints > 1);
            AlignmentPoint3Enabled = (numAlignmentPoints > 2);
            IsOnePointAlignmentSelected = (numAlignmentPoints == 1);
            IsTwoPointAlignmentSelected = (numAlignmentPoints == 2);
            IsThreePointAlignmentSelected = (numAlignmentPoints == 3);

            // Copied after the selection setters so that the main viewer ends with the same
            // enabled flags even when no mode setter changed them.
            mainViewerViewModel.AlignmentPoint1Enabled = AlignmentPoint1Enabled;
            mainViewerViewModel.AlignmentPoint2Enabled = AlignmentPoint2Enabled;
            mainViewerViewModel.AlignmentPoint3Enabled = AlignmentPoint3Enabled;
            mainViewerViewModel.AlignmentMode = mode;
        }

        /// <summary>
        /// Removes each recorded transform from its layer's history, then restores the stage
        /// positions that were shifted directly. Both records are cleared afterwards, so a second
        /// call does nothing.
        /// </summary>
        protected void Undo()
        {
            foreach (var transformData in cancelHistory)
            {
                transformData.Key.TransformHistory.Remove(transformData.Value);
            }
            cancelHistory.Clear();

            foreach (var position in initialPositions)
            {
                position.Key.StagePosition = position.Value;
            }
            initialPositions.Clear();
        }
    }
}
