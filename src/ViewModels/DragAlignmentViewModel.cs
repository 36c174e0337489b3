using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Angle = Rendario.Types.Angle;
using AngleUnit = Rendario.Types.AngleUnit;
using Length = Rendario.Common.Quantities.Length;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Moves or transforms layers with up to three reference point pairs, and keeps the data needed
    /// to roll the changes back.
    /// </summary>
    public class DragAlignmentViewModel : AlignmentControlViewModelBase, IDragAlignmentStep
    {

        /// <summary>
        /// Private data
        /// </summary>
        #region Private Fields

        private IList<PointMapping> previousPoints = null;

        private ViewerControlViewModel mainViewerViewModel;
        private bool usingTransformation;

        /// <summary>
        /// Data we are editing
        /// </summary>
        private IList<ILayer> staleDataList;
        #endregion

        /// <summary>
        /// Used to store the transforms of the layers we are aligning to revert any changes if our alignment is cancelled
        /// </summary>
        protected Dictionary<IVisibleLayer, Position> initialPositions = new Dictionary<IVisibleLayer, Position>();
        /// <summary>
        /// A list rather than a dictionary, so each visible layer's last history entry can be kept
        /// for Undo.
        /// </summary>
        protected List<KeyValuePair<IVisibleLayer, TransformData>> initialTransforms = new List<KeyValuePair<IVisibleLayer, TransformData>>();

        public DragAlignmentViewModel(Rendario.Applications.Perseus.Interfaces.IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel) : base(perseusApplication, mainViewModel)
        {
            mainViewerViewModel = mainViewModel.ViewerControlViewModel;

            PropertyChanged += OnPropertyChanged;
            mainViewerViewModel.MainViewerRotationAngleChangedHandler += MainViewerRotationAngleChanged;

            PlacePoint1Command = new MapsCommand(PlacePoint1, "PlacePoint1");
            PlacePoint2Command = new MapsCommand(PlacePoint2, "PlacePoint2");
            PlacePoint3Command = new MapsCommand(PlacePoint3, "PlacePoint3");
        }

        /// <summary>
        /// Cleanup events
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                PropertyChanged -= OnPropertyChanged;
                mainViewerViewModel.MainViewerRotationAngleChangedHandler -= MainViewerRotationAngleChanged;
            }

            base.OnDispose(disposing);
        }

        protected override void UpdateData()
        {
            // Puts back the layer list from the last BeginDragAlignment, so a refresh does not
            // lose the session's targets.
            Data = staleDataList;
        }

        /// <summary>
        /// Called when the various drag alignment tools are activated
        /// </summary>
        public void BeginDragAlignment(IList<ILayer> targetLayers, bool applyingTransformation = true)
        {
            // With no open project the session does not start, and the earlier state is left as it
            // was.
            if (ProjectService.CurrentProject == null)
                return;

            staleDataList = targetLayers;
            usingTransformation = applyingTransformation;

            // Instantiate vm's Data
            DataProject = ProjectService.CurrentProject;
            Data = staleDataList;

            // Store some initial values and default our history to the last entry in the initial layer history
            cancelHistory.Clear();
            initialPositions.Clear();
            initialTransforms.Clear();

            // Only visible layers are recorded; other layers cannot be restored by Undo.
            foreach (ILayer layer in staleDataList)
            {
                if (layer is IVisibleLayer)
                {
                    // A copy, because a realign updates the last history entry in place and Undo
                    // puts these values back into it.
                    TransformData last = ((IVisibleLayer)layer).TransformHistory.Last();
                    initialTransforms.Add(new KeyValuePair<IVisibleLayer, TransformData>((IVisibleLayer)layer, new TransformData(last.Transform, last.Description, last.Points)));

                    // If not applied, default our 'cancel history' to the last entry in the history for the layer
                    cancelHistory.Add(new KeyValuePair<IVisibleLayer, TransformData>((IVisibleLayer)layer, ((IVisibleLayer)layer).TransformHistory.Last()));
                }
            }

            // Find and instantiate points based on the cancel history
            IVisibleLayer drivingLayer = null;
            // The last visible layer in the list becomes the driving layer.
            foreach (ILayer l in targetLayers)
            {
                if (l is IVisibleLayer)
                {
                    drivingLayer = l as IVisibleLayer;
                }
            }

            // We need a driving layer to get our initial points from.
            if (drivingLayer != null)
            {
                // Default to global-based align so we can access all parts of the UI.
                AlignmentMode = AlignmentMode.Global;
                mainViewerViewModel.AlignmentMode = AlignmentMode.Global;

                var points = GetAlignmentPointsFromHistory(drivingLayer);

                if (points != null)
                {
                    mainViewerViewModel.AlignmentMode = AlignmentMode.Global;
                    // Retrieve alignment points and set points in viewports.
                    if (points.Count > 0)
                    {
                        AlignmentPoint1 = new Point(points[0].ReferenceD.X, points[0].ReferenceD.Y);
                        AlignmentPoint1Enabled = true;
                        mainViewerViewModel.AlignmentPoint1 = new Point(points[0].MicroscopeD.X, points[0].MicroscopeD.Y);
                        mainViewerViewModel.AlignmentPoint1Enabled = true;
                    }
                    if (points.Count > 1)
                    {
                        AlignmentPoint2 = new Point(points[1].ReferenceD.X, points[1].ReferenceD.Y);
                        AlignmentPoint2Enabled = true;
                        mainViewerViewModel.AlignmentPoint2 = new Point(points[1].MicroscopeD.X, points[1].MicroscopeD.Y);
                        mainViewerViewModel.AlignmentPoint2Enabled = true;
                    }
                    if (points.Count > 2)
                    {
                        AlignmentPoint3 = new Point(points[2].ReferenceD.X, points[2].ReferenceD.Y);
                        AlignmentPoint3Enabled = true;
                        mainViewerViewModel.AlignmentPoint3 = new Point(points[2].MicroscopeD.X, points[2].MicroscopeD.Y);
                        mainViewerViewModel.AlignmentPoint3Enabled = true;
                    }
                }

                // We're ready to go
                AlignmentActive = true;
            }
        }

        public void ReturnFromFine(IList<ILayer> layers, bool cancelled = false, bool applyingTransformation = true)
        {
            // Rollback the history data
            Undo();

            if (!cancelled)
            {
                // If not cancelled, renew markers
                BeginDragAlignment(layers, applyingTransformation);
            }
        }

        /// <summary>
        /// Ends the drag-alignment session
        /// </summary>
        /// <param name="cancelled">Transform cancelled or applied</param>
        public void EndDragAlignment(bool cancelled)
        {
            AlignmentActive = false;
            mainViewerViewModel.AlignmentMode = AlignmentMode.None;
            mainViewerViewModel.AlignmentPoint1Enabled = false;
            mainViewerViewModel.AlignmentPoint2Enabled = false;
            mainViewerViewModel.AlignmentPoint3Enabled = false;
            mainViewerViewModel.LayerIgnoreList = null;

            if (cancelled)
            {
                // Set stateDataList back to their initial values by placing the initial layerhistory back
                Undo();
            }
            else
            {
                // Keep layers as they are, and store the previous history in case the user wishes to adjust alignment afterwards
                previousPoints = GetPointList();
            }

            Data = null;
            DataProject = null;
            CurrentLayer = null;
            AlignmentMode = AlignmentMode.None;
            AlignmentPoint1Enabled = false;
            AlignmentPoint2Enabled = false;
            AlignmentPoint3Enabled = false;
        }

        /// <summary>
        /// Realigns the initial layers using the previous alignment points
        /// </summary>
        public void Realign()
        {
            IList<PointMapping> mappings = GetPointList();

            var initialCancelLayers = cancelHistory.Select(kvp => kvp.Key).ToList();
            // Cleared before reapplying, so the history is built again from the realignment.
            cancelHistory.Clear();

            foreach (var l in initialCancelLayers)
            {
                ReapplyAlignmentToLayer(l, mappings);
            }
        }

        private IList<PointMapping> GetAlignmentPointsFromHistory(IVisibleLayer layer)
        {
            // Of the layers we're drag-aligning, get any one visible layer and step down its history entries until we find one with points.
            if (layer.TransformHistory.Count >= 1)
            {
                int index = layer.TransformHistory.Count - 1;
                while (index >= 0 && (layer.TransformHistory[index].Points == null || layer.TransformHistory[index].Points.Count == 0)) index--; // search here for a layer with points
                if (index >= 0)
                {
                    return layer.TransformHistory[index].Points;
                }
            }
            return null;
        }

        protected override void AlignLayer(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            // Point-free edits and single-point edits with no transformation change only the stage
            // position; others go to the base class.
            if (usingTransformation || points.Count > 1)
            {
                base.AlignLayer(layer, transform, description, points);
                return;
            }
            //Check if there was at least one point set
            //we have two coordinates: small overview image and main viewer
            initialPositions.Add(layer, layer.StagePosition);

            PointD moveTo = new PointD(transform.OffsetX, transform.OffsetY);
            //New position is old position plus offset:
            PointD newMainViewer = new PointD((double)layer.StagePosition.X, (double)layer.StagePosition.Y) + moveTo;

            //then we get phisical positions:
            Position newStagePosition = layer.StagePosition;
            newStagePosition.X = new Length(newMainViewer.X);
            newStagePosition.Y = new Length(newMainViewer.Y);
            layer.StagePosition = newStagePosition;
        }

        protected override void RealignLayer(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            if (usingTransformation || points.Count > 1)
            {
                base.RealignLayer(layer, transform, description, points);
                return;
            }
            //Check if there was at least one point set
            //we have two coordinates: small overview image and main viewer
            initialPositions.Add(layer, layer.StagePosition);

            PointD moveTo = new PointD(transform.OffsetX, transform.OffsetY);
            //New position is old position plus offset:
            PointD newMainViewer = new PointD((double)layer.StagePosition.X, (double)layer.StagePosition.Y) + moveTo;

            //then we get phisical positions:
            Position newStagePosition = layer.StagePosition;
            newStagePosition.X = new Length(newMainViewer.X);
            newStagePosition.Y = new Length(newMainViewer.Y);
            layer.StagePosition = newStagePosition;
        }

        private void MainViewerRotationAngleChanged(object sender, SyncViewerRotationAngleEventArgs eventArgs)
        {
            double viewerRotationValue = ViewerRotation.GetValue(AngleUnit.Degrees);
            double eventValue = eventArgs.Angle.GetValue(AngleUnit.Degrees);
            // The 0.01 degree tolerance stops the two rotation values from updating each other
            // back and forth.
            if (Math.Abs(viewerRotationValue - eventValue) > 0.01)
            {
                ViewerRotation = new Angle(eventValue, AngleUnit.Degrees);
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ViewerRotation")
            {
                mainViewerViewModel.ViewerRotation = ViewerRotation;
            }
        }

        /// <summary>
        /// Reverts the transforms we have acquired from the layers we getting aligned to their initial values.
        /// </summary>
        protected void Undo()
        {
            cancelHistory.Clear();
            foreach (var kvp in initialTransforms)
            {
                // Only the newest history entry is overwritten with the saved transform and
                // points; layers with empty history are skipped.
                if (kvp.Key.TransformHistory.Count > 0) 
                    kvp.Key.TransformHistory[kvp.Key.TransformHistory.Count - 1].Update(kvp.Value.Transform, kvp.Value.Points);
            }
            initialTransforms.Clear();

            //position
            foreach (var kvp in initialPositions)
            {
                // Positions are restored after transforms; both lists are cleared so a second Undo
                // does nothing.
                kvp.Key.StagePosition = kvp.Value;
            }
            initialPositions.Clear();
        }

        /// <summary>
        /// Given a pixel point, gets the corresponding point on the image using the current alignment.
        /// </summary>
        /// <param name="p">Pixel point to convert</param>
        private void GetMapping(PointD p, out Point srcPoint, out Point destPoint)
        {
            var mat = TransformData.CreateMatrix(GetPointList());
            destPoint = new Point(p.X, p.Y);
            // Inverts the current point mapping so the viewer point can be turned back into image
            // coordinates. A singular matrix cannot be inverted.
            mat.Invert();
            srcPoint = mat.Transform(destPoint);
        }

        private void PlacePoint1(object cmdParam)
        {
            var point = ParseCommandParameter((string)cmdParam);
            // Transform coordinates into image space
            Point src, dst;
            GetMapping(point, out src, out dst);
            AlignmentPoint1 = src;
            AlignmentPoint1Enabled = true;
            mainViewerViewModel.AlignmentPoint1 = dst;
            mainViewerViewModel.AlignmentPoint1Enabled = true;
        }

        private void PlacePoint2(object cmdParam)
        {
            var point = ParseCommandParameter((string)cmdParam);
            // Transform coordinates into image space
            Point src, dst;
            GetMapping(point, out src, out dst);
            AlignmentPoint2 = src;
            AlignmentPoint2Enabled = true;
            mainViewerViewModel.AlignmentPoint2 = dst;
            mainViewerViewModel.AlignmentPoint2Enabled = true;
        }

        private void PlacePoint3(object cmdParam)
        {
            var point = ParseCommandParameter((string)cmdParam);
            // Transform coordinates into image space
            Point src, dst;
            GetMapping(point, out src, out dst);
            AlignmentPoint3 = src;
            AlignmentPoint3Enabled = true;
            mainViewerViewModel.AlignmentPoint3 = dst;
            mainViewerViewModel.AlignmentPoint3Enabled = true;
        }

        #region properties

        public ICommand PlacePoint1Command { get; }

        public ICommand PlacePoint2Command { get; }

        public ICommand PlacePoint3Command { get; }

        public bool AlignmentActive
        {
            get { return alignmentActive; }
            private set
            {
                if (alignmentActive != value)
                {
                    alignmentActive = value;
                    OnPropertyChanged("AlignmentActive");
                }
            }
        }

        private bool alignmentActive;

        #endregion

    }
}
