/*
 * Lets the user align map layers in the viewer with the left mouse button, in one of two ways:
 * drag one of up to three alignment points, or drag the whole active layer. DragStarted tries a
 * point drag first; if none is hit, it asks for a layer drag handler. MouseMoved then feeds the
 * cursor to whichever drag is live, and MouseUp ends both. During a layer drag, the active layer's
 * Dragging event is subscribed. Each movement delta it raises is rotated into stage orientation
 * and passed to the current layer-alignment workflow. Activate must run before any drag, since it
 * binds the mouse and supplies the view model used by point drags.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Maps.UI.ViewModels;
using Matrix = System.Windows.Media.Matrix;
using MouseButtons = Rendario.Imaging.DisplayClient.MouseButtons;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace Maps.UI.Views.ViewerControlComponents
{
    /// <summary>
    /// Input layer that turns left-button drags into layer alignment. It keeps the layer drag and
    /// the alignment point drag as separate state, and MouseMoved can advance both.
    /// </summary>
    public class DraggingAlignmentLayer : InputLayer
    {
        #region Fields
        readonly DisplayClientControl displayClientControl;
        readonly ViewportTransform viewportTransform;
        /// <summary>
        /// Set by Activate and cleared by Deactivate. Point hit tests read the alignment points and
        /// alignment state through it.
        /// </summary>
        ViewerControlViewModelBase mainViewModel;
        DragHandler currentDrag = null;

        IDragLayer activeLayer;
        AlignmentPointDrag alignmentPointDrag = null;

        #endregion

        #region Properties
        /// <summary>
        /// Resolved from the service locator on every access, so it always reflects the workflow
        /// current at that moment.
        /// </summary>
        private IWorkflowService workflowService
        {
            get { return MapsServices.GetService<IWorkflowService>(); }
        }

        private DragHandler CurrentDrag
        {
            get => currentDrag;
            // Together with the ActiveLayer setter, this keeps one rule: ActiveLayer_Dragging is
            // subscribed exactly while both a drag handler and an active layer exist. Setting
            // CurrentDrag to null therefore stops delta forwarding.
            set
            {
                if (currentDrag != value)
                {
                    // Unhook from the current layer.
                    if (currentDrag != null && ActiveLayer != null)
                    {
                        // Unhook the drag events from the current layer.
                        ActiveLayer.Dragging -=
                        ActiveLayer_Dragging;
                    }

                    currentDrag = value;

                    // Hook in to the new layer.
                    if (currentDrag != null && ActiveLayer != null)
                    {
                        // Hook the drag events to the current layer.
                        ActiveLayer.Dragging +=
                            ActiveLayer_Dragging;
                    }
                }
            }
        }
        #endregion

        #region Public Properties and Methods.

        /// <summary>
        /// Get / Set the <see cref="IDragLayer"/> that is dragged into position while aligning layers.
        /// </summary>
        public IDragLayer ActiveLayer
        {
            get => activeLayer;
            // Moves the Dragging subscription from the old layer to the new one, but only while a
            // drag is in progress. This way, swapping layers mid-drag does not leave the handler
            // attached to the old layer.
            set
            {
                if (activeLayer != value)
                {
                    // Unhook the drag events from the current layer.
                    if (activeLayer != null && CurrentDrag != null)
                    {
                        activeLayer.Dragging -= ActiveLayer_Dragging;
                    }

                    activeLayer = value;

                    // Hook up the drag events to the new active layer.
                    if (activeLayer != null && CurrentDrag != null)
                    {
                        activeLayer.Dragging += ActiveLayer_Dragging;
                    }
                }
            }
        }

        /// <summary>
        /// Handles a movement delta from the dragged layer. It acts only when the current workflow
        /// is a layer-alignment workflow; otherwise it leaves the event unhandled.
        /// </summary>
        private void ActiveLayer_Dragging(object sender, LayerDraggingEventArgs args)
        {
            if (workflowService.CurrentWorkflow is ILayerAlignmentWorkflow alignmentWorkflow)
            {
                var stageRotationMatrix = new Matrix();

                // The rotation is the viewport's stage angle minus the layer's own angle, where a
                // layer with no angle counts as 0°. Example: viewport at 30° and layer at 10° give
                // 20°, so the delta is rotated by -20°.
                var dragDeltaRotation = viewportTransform.StageR.GetValue(Rendario.Types.AngleUnit.Degrees) - 
                                        (ActiveLayer.StagePosition.R?.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees) ??0);
                stageRotationMatrix.Rotate(-dragDeltaRotation);
                // The delta is taken in meters. With -20°, a delta of (0.001, 0) becomes about
                // (0.00094, -0.00034) after Transform, which rewrites the array in place.
                System.Windows.Point[] points = {  new System.Windows.Point(args.XDelta.Meters, args.YDelta.Meters) };
                stageRotationMatrix.Transform(points);


                alignmentWorkflow.DragAlignLayers(points[0]);
                // Marks the event handled once the workflow has the rotated delta.
                args.SetHandled();
            }

        }
        #endregion


        /// <summary>
        /// Shows the drag handler's cursor wherever a layer drag could start, using the same test
        /// as DragStarted, so the cursor matches what a press would do.
        /// </summary>
        public override Cursor OnSetCursor(ILayerMgrInternal mgr, Rectangle client, System.Drawing.Point point, int index)
        {
            if (TryGetAlignmentDragHandler(index, point, out var drag))
            {
                return drag.Cursor;
            }

            return base.OnSetCursor(mgr, client, point, index);
        }

        #region Initialization
        public DraggingAlignmentLayer(DisplayClientControl displayClientControl, ViewportTransform viewportTransform)
        {
            this.displayClientControl = displayClientControl;
            this.viewportTransform = viewportTransform;
        }

        #endregion

        #region Activate and Deactivate
        /// <summary>
        /// Left button with no modifiers maps to Drag. ContinueDrag is also bound to the left
        /// button, but only Drag can yield a layer drag handler.
        /// </summary>
        public void Activate(ViewerControlViewModelBase viewerViewModel)
        {
            this.mainViewModel = viewerViewModel;

            displayClientControl.BindMouse(
                layer:     this,
                index:     (int)Functions.Drag,
                buttons:   MouseButtons.Left,
                modifiers: MouseModifiers.None
            );

            displayClientControl.BindMouse(
                layer:     this,
                index:     (int)Functions.ContinueDrag,
                buttons:   MouseButtons.Left
            );
        }

        /// <summary>
        /// Removes both bindings made by Activate and drops the view model reference.
        /// </summary>
        public void Deactivate()
        {
            displayClientControl.UnbindMouse(
                layer: this,
                index: (int)Functions.Drag
            );

            displayClientControl.UnbindMouse(
                layer: this,
                index: (int)Functions.ContinueDrag
            );

            this.mainViewModel = null;
        }
        #endregion

        public enum Functions { 
            Drag,
            ContinueDrag
        }

        /// <summary>
        /// Must be true for either kind of drag to start. It is set from outside this layer.
        /// </summary>
        public bool AlignmentInProgress { get; set; }

        public AlignmentPointDrag AlignmentPointDrag
        {
            get => alignmentPointDrag;
            set
            {
                if (alignmentPointDrag != value)
                {
                    alignmentPointDrag = value;
                }
            }
        }

        #region Mouse Actions

        /// <summary>
        /// Alignment points take priority over the layer: a press within reach of a point starts a
        /// point drag and skips the layer drag.
        /// </summary>
        public override bool DragStarted(
            ILayerMgrInternal mgr, 
            Rectangle client, 
            System.Drawing.Point point0,
            System.Drawing.Point point1,      
            int index      
        ) {
            if (AlignmentInProgress)
            {
                // HACK: Mouse Point is not in sync with the cursor point! (On faster machines it seems this takes longer to get in sync.)
                // Use point1 which represents the current cursor location. (Since we know that the dragging is setup.)
                var point = new Point(point1.X, point1.Y);
                var alignmentPointDrag = AlignmentPointDrag.GetAlignmentPointDrag(
                    viewModel: mainViewModel,
                    cursorPoint: point,
                    viewportTransform: viewportTransform);
                if (alignmentPointDrag != null)
                {
                    AlignmentPointDrag = alignmentPointDrag;
                    return true;
                }
            }

            // The hit test uses the press point point0, while the drag starts from point1.
            // Assigning CurrentDrag first hooks the layer's Dragging event before the drag begins.
            if (TryGetAlignmentDragHandler(index, point0, out var drag))
            {
                this.CurrentDrag = drag;

                // HACK: Mouse Point is not in sync with the cursor point! (On faster machines it seems this takes longer to get in sync.)
                // Use point1 which represents the current cursor location. (Since we know that the dragging is setup.)
                CurrentDrag.DragStart(point1, viewportTransform);
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Returns true only when every condition holds: an alignment workflow is current,
        /// alignment is in progress, the binding is Drag, and the active layer is visible, not
        /// fully transparent and allowed by the workflow to move. Even then, it needs DragHandler
        /// to find a handler at the point.
        /// </summary>
        private bool TryGetAlignmentDragHandler(int index, System.Drawing.Point point, out DragHandler drag)
        {
            drag = null;

            // When alignment workflow is active, any click on this layer is interpreted as a request to drag the current layer
            // into position for alignment.
            if (workflowService.CurrentWorkflow is ILayerAlignmentWorkflow alignmentWorkflow)
            {
                if (AlignmentInProgress && index == (int)Functions.Drag && ActiveLayer != null &&
                    ActiveLayer.Visible && ActiveLayer.Opacity > 0 &&
                    alignmentWorkflow.CanDragLayer(ActiveLayer.Guid))
                {
                    drag = DragHandler.GetDragHandlerAtPoint(
                        dragLayer: ActiveLayer,
                        draggingLayer: this,
                        point: point,
                        viewportTransform: viewportTransform);
                    
                    return drag != null;
                }
            }
            
            return false;
        }

        /// <inheritdoc />
        public override void MouseMoved(
            ILayerMgrInternal mgr, 
            Rectangle client, 
            System.Drawing.Point point, 
            int index
        )
        {
            // Both drags are advanced independently, even though DragStarted starts at most one
            // per press.
            if (AlignmentPointDrag != null)
            {
                AlignmentPointDrag.DragTo(
                    destPoint: new Point(point.X, point.Y),
                    viewportTransform: viewportTransform);
            }

            if (CurrentDrag != null)
            {
                CurrentDrag.Drag(point, viewportTransform);
            }
        }

        /// <inheritdoc />
        public override void MouseUp(
            ILayerMgrInternal mgr, 
            Rectangle client, 
            System.Drawing.Point point
        ) {
            // Clearing CurrentDrag through its setter also unsubscribes from the active layer's
            // Dragging event.
            if (AlignmentPointDrag != null)
            {
                AlignmentPointDrag = null;
            }

            if (CurrentDrag != null)
            {
                CurrentDrag = null;
            }
        }
        #endregion
    }

    /// <summary>
    /// Moves a single alignment point with the cursor. It writes each new stage position back to
    /// the view model's matching point and triggers a realign after every move.
    /// </summary>
    public class AlignmentPointDrag 
    {
        #region Fields

        ViewerControlViewModelBase viewModel;
        /// <summary>
        /// Stage coordinates of the enabled points, in order. The index into this list selects
        /// point 1, 2 or 3.
        /// </summary>
        List<Point> alignmentPoints;
        int index;
        Point startingAlignmentPoint;
        ViewportTransform viewportTransform;
        /// <summary>
        /// Offset from the point's view position to the grab position, kept so the point does not
        /// jump to the cursor.
        /// </summary>
        Vector cursorPointDiff;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates a drag for the alignment point under the cursor, or returns null if there is none.
        /// </summary>
        public static AlignmentPointDrag GetAlignmentPointDrag(ViewerControlViewModelBase viewModel,
            Point cursorPoint, ViewportTransform viewportTransform)
        {
            // No point drag is possible unless drag alignment is active.
            if (!viewModel.Root.DragAlignmentViewModel.AlignmentActive)
            {
                return null;
            }

            var alignmentPoints = new List<Point>();

            // Point 2 is considered only when point 1 is enabled, and point 3 only when point 2
            // is. As a result, list positions 0, 1 and 2 always correspond to points 1, 2 and 3.
            if (viewModel.AlignmentPoint1Enabled)
            {
                alignmentPoints.Add(viewModel.AlignmentPoint1);

                if (viewModel.AlignmentPoint2Enabled)
                {
                    alignmentPoints.Add(viewModel.AlignmentPoint2);

                    if (viewModel.AlignmentPoint3Enabled)
                    { 
                        alignmentPoints.Add(viewModel.AlignmentPoint3);
                    }
                }
            }

            // Points are tested in order, so when grab areas overlap, the lowest-numbered point
            // wins.
            for (int i = 0; i < alignmentPoints.Count; i++)
            {
                var viewAlignmentPoint = viewportTransform.StageToView(alignmentPoints[i]);

                // Hit test this point
                if ((viewAlignmentPoint - cursorPoint).Length < 20)
                {
                    return new AlignmentPointDrag(viewModel, alignmentPoints, i, cursorPoint, viewAlignmentPoint, viewportTransform);
                }
            }

            return null;
        }

        private AlignmentPointDrag(ViewerControlViewModelBase viewModel, List<Point> pointsList, int index,
            Point startingCursorPoint, Point startingAlignmentPoint, ViewportTransform viewportTransform)
        {
            this.viewModel = viewModel;
            this.alignmentPoints = pointsList;
            this.index = index;
            this.startingAlignmentPoint = startingAlignmentPoint;
            this.viewportTransform = viewportTransform;
            this.cursorPointDiff = startingCursorPoint - startingAlignmentPoint;
        }
        #endregion

        #region DragActions
        /// <summary>
        /// Uses the transform passed in rather than the stored one. Example: a point grabbed at
        /// view (100,100) with the cursor at (105,98) has an offset of (5,-2). Moving the cursor to
        /// (205,148) places the point at view (200,150), which is then converted to stage
        /// coordinates.
        /// </summary>
        public void DragTo(Point destPoint, ViewportTransform viewportTransform)
        {
            var newStagePoint = viewportTransform.ViewToStage(Point.Subtract(destPoint, cursorPointDiff));
            alignmentPoints[index] = newStagePoint;

            // Writes back only the view model property that matches the dragged point, then
            // realigns with the updated points.
            switch (index)
            {
                case 0: viewModel.AlignmentPoint1 = alignmentPoints[index]; break;
                case 1: viewModel.AlignmentPoint2 = alignmentPoints[index]; break;
                case 2: viewModel.AlignmentPoint3 = alignmentPoints[index]; break;
            }

            viewModel.Root.DragAlignmentViewModel.Realign();
        }
        #endregion

        #region Utlities
        private System.Drawing.Point ToDrawing(Point pt)
        {
            return new System.Drawing.Point((int) pt.X, (int) pt.Y);
        }

        IList<PointMapping> GetAlignmentPointsFromHistory(IVisibleLayer layer)
        {
            if (layer.TransformHistory.Count >= 1)
            {
                int index = layer.TransformHistory.Count - 1;

                // HACK:  There is a race condition on transfer of layer.
                // 1) We initiate layer.TransferLayer (For Gallery Missing Layer).
                // 2) Layer.Point history is saved to file.
                // 3) TransferLayer complete event. Current implementation marks MR dirty (mergedlayer, etc.)
                // 4) Call InitLayerDragger to update alignment points when MR has been updated. PROBLEM delayed of step 3.
                // Work around is to limit AlignmentPointDrag scope.
                while (index >= 0 && 
                       (layer.TransformHistory[index].Points == null ||
                        layer.TransformHistory[index].Points.Count == 0
                       )
                ) {
                    index--;
                }

                if (index >= 0)
                {
                    return layer.TransformHistory[index].Points;
                }
            }

            return null;
        }
        #endregion
    }
}
