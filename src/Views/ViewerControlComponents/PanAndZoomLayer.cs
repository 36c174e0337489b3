/*
 * Turns mouse drags, wheel steps and hotkeys on a display control into pan, zoom, zoom-to-region
 * and rotation of one shared System.Windows.Media matrix. Every change ends in the
 * ZoomLayerTransform setter, which writes the matrix to the zoom layer and raises
 * ZoomMatrixChanged. A move is applied at once through SetPositionAndScale, or it is handed to an
 * animation. The animation's value callbacks are marshalled to the UI thread with Invoke and
 * applied only while their sequence id matches CurrentAnimationSequence. DragStarted picks a
 * ControlMode from the binding index and stores drag state in nullable fields. MouseMoved acts on
 * that state, and MouseUp clears it and always resets the mode and cursor.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Maps.Common.Services;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Maps.UI.Views.Utilities;

using Maps.Common.Various;

using Maps.Common.Types;

using Point = System.Drawing.Point;
using Matrix = System.Windows.Media.Matrix;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using Brush = System.Drawing.Brush;
using Pen = System.Drawing.Pen;
using Color = System.Drawing.Color;
using SystemFonts = System.Drawing.SystemFonts;

namespace Maps.UI.Views.ViewerControlComponents
{
    public class PanAndZoomLayer : InputOutputLayer
    {
        /// <summary>
        /// The int value of each mode is the index passed to the bind and unbind calls. That index
        /// comes back in DragStarted, MouseMoved, MouseWheel and OnSetCursor, so the enum values
        /// and the bindings must agree.
        /// </summary>
        private enum ControlMode
        {
            None,           // control mode before drag started
            Pan,            // "dragging" the viewer by mouse click
            ZoomRegion,     // zoom to a defined rectangular region
            Zoom,           // scale viewer by mouse moves up
            FineZoom,       // scale viewer by mouse moves up
            RotatePan       // change rotation
        }

        /// <summary>
        /// This is a public delegate field, not an event, so a caller can assign it as well as add
        /// to it. It is invoked with the new matrix after every assignment to ZoomLayerTransform.
        /// </summary>
        public EventHandler<MediaMatrixEventArgs> ZoomMatrixChanged;

        /// <summary>
        /// Raised from MouseUp only when the drag was in RotatePan mode, just before the layer is
        /// invalidated.
        /// </summary>
        public event EventHandler RotationDragStopped;

        /// <summary>
        /// While false, OnSetCursor defers to the base class for every index. The cursors set
        /// directly in DragStarted are not affected.
        /// </summary>
        public bool CanOverrideCursor { get; set; }

        /// <summary>
        /// Normalizes the rectangle to have positive width and height.
        /// </summary>
        /// <param name="rect">The rectangle to normalize.</param>
        /// <returns>The normalized rectangle.</returns>
        private static RectangleD NormalizeRectangle(RectangleD rect)
        {
            // A negative extent means the drag went left or up, so the origin is moved back by
            // that amount. For example, X=50 and Width=-30 become X=20 and Width=30.
            if (rect.Width < 0)
            {
                double width = -rect.Width;
                rect.X -= width;
                rect.Width = width;
            }
            if (rect.Height < 0)
            {
                double height = -rect.Height;
                rect.Y -= height;
                rect.Height = height;
            }

            return rect;
        }

        /// <summary>
        /// Minimum allowed zoom.
        /// </summary>
        public double MinZoom
        {
            get { return minZoom; }
            set
            {
                // Values equal to four decimal places are ignored. Unlike the rotation limits, a
                // new zoom limit does not re-clamp the current zoom; it is applied the next time
                // ApplyZoomLimits runs.
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithPrecision(minZoom, value, 4))
                {
                    minZoom = value;
                }
            }
        }

        /// <summary>
        /// Maximum allowed zoom.
        /// </summary>
        public double MaxZoom
        {
            get { return maxZoom; }
            set
            {
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithPrecision(maxZoom, value, 4))
                {
                    maxZoom = value;
                }
            }
        }

        /// <summary>
        /// Minimum allowed rotation.
        /// </summary>
        public float? MinRotation
        {
            get { return minRotation; }
            set
            {
                // Null means there is no lower bound. An accepted change immediately snaps the
                // current rotation into range through ApplyRotationLimits.
                if (!Maps.Common.Types.Decimal.FloatEqualsWithPrecision(minRotation, value, 4))
                {
                    minRotation = value;
                    ApplyRotationLimits();
                }
            }
        }

        /// <summary>
        /// Maximum allowed rotation.
        /// </summary>
        public float? MaxRotation
        {
            get { return maxRotation; }
            set
            {
                // Null means there is no upper bound. An accepted change snaps the current
                // rotation down to the new maximum if it is above it.
                if (!Maps.Common.Types.Decimal.FloatEqualsWithPrecision(maxRotation, value, 4))
                {
                    maxRotation = value;
                    ApplyRotationLimits();
                }
            }
        }

        /// <summary>
        /// Corrects the current rotation to be within limits.
        /// </summary>
        private void ApplyRotationLimits()
        {
            // Comparisons against a null limit are false, so an unset bound never triggers. The
            // correction goes through RotateTo, which rebuilds the matrix with the new angle about
            // the image origin, not about rotationalCenter.
            if (minRotation.HasValue && Rotation < minRotation)
            {
                RotateTo(minRotation.Value);
            }
            if (maxRotation.HasValue && Rotation > maxRotation)
            {
                RotateTo(maxRotation.Value);
            }
        }

        /// <summary>
        /// Checks whether a given angle is in the range of allowed rotation.
        /// </summary>
        /// <param name="angle">Angle to check</param>
        /// <returns>True, if the given angle is in the range, otherwise false.</returns>
        private bool CheckRotationLimits(double angle)
        {
            // Used by the drag rotation to reject a step rather than clamp it. A drag step that
            // would cross a bound is dropped whole, so the angle can stop short of the bound by up
            // to one step.
            if (minRotation.HasValue && angle < minRotation)
            {
                return false;
            }
            if (maxRotation.HasValue && angle > maxRotation)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Set to the client center on every rotate drag step and used by DrawCore to place the
        /// rotation overlay.
        /// </summary>
        private System.Windows.Point rotationalCenter = new System.Windows.Point(0, 0);
        /// <summary>
        /// Minimum allowed zoom.
        /// </summary>
        private double minZoom = 1.0;

        /// <summary>
        /// Maximum allowed zoom.
        /// </summary>
        private double maxZoom = 200000000000.0;

        /// <summary>
        /// Sets the zoom to within the range of allowed zoom.
        /// </summary>
        /// <param name="zoom">The variable containing the zoom that needs to be constrained.</param>
        /// <returns></returns>
        private bool ApplyZoomLimits(ref double zoom)
        {
            // Returns true only when the value was clamped. ZoomWindowMouseUp uses that result to
            // refit the selection. For example, with MinZoom 1.0 a zoom of 0.5 becomes 1.0 and the
            // method returns true.
            bool applied = false;
            if (zoom < MinZoom)
            {
                zoom = MinZoom;
                applied = true;

            }
            else if (zoom > MaxZoom)
            {
                zoom = MaxZoom;
                applied = true;
            }
            return applied;
        }
        /// <summary>
        /// While true, the zoom and pan paths start a SpringAnimation instead of setting the matrix
        /// directly.
        /// </summary>
        private bool animationEnabled = true;
        /// <summary>
        /// Gates binding of the RotatePan mouse input, both in BindInputs and in the
        /// RotationAdjustmentIsAllowed setter.
        /// </summary>
        private bool rotationAdjustmentIsAllowed = true;

        /// <summary>
        /// Adopts the zoom layer's existing transformation as the starting matrix. The setter
        /// writes it back to the layer and invokes ZoomMatrixChanged, which has no handlers yet at
        /// that point.
        /// </summary>
        public PanAndZoomLayer(ZoomLayer zoomLayer, DisplayClientControl displayClientControl)
        {
            this.zoomLayer = zoomLayer;
            ZoomLayerTransform = zoomLayer.Transformation.ToMediaMatrix();
            this.displayClientControl = displayClientControl;
            // With CalcNewZoom, a delta of 1 doubles the zoom and a delta of -1 halves it, both
            // about the client center.
            ZoomMinusAtCenterCommand = new MapsCommand(_ => ZoomAtCenter(-1), nameof(ZoomMinusAtCenterCommand));
            ZoomPlusAtCenterCommand = new MapsCommand(_ => ZoomAtCenter(1), nameof(ZoomPlusAtCenterCommand));
            InitializeDrawResources();
        }

        /// <summary>
        /// Starts from the zoom an animation is already heading for, so fast repeated wheel steps
        /// compound. Nothing happens when the clamped result equals that target, for example
        /// further zoom-in steps once MaxZoom is reached.
        /// </summary>
        private void ZoomAtPoint_Internal(double delta, Point point)
        {
            var zoom = CalcNewZoom(delta);
            ApplyZoomLimits(ref zoom);

            if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(targetZoom, zoom))
            {
                // The ratio is taken against CurrentZoom because the offsets used here are the
                // current ones. Example: point.X=400, CurrentOffsetX=100 and a doubled zoom give
                // 400-2*(400-100) = -200. The image pixel under the cursor stays at screen x 400,
                // and adding 0.5 before the cast rounds non-negative values half up.
                var deltaTransform = zoom / CurrentZoom;
                //calculate offsets after scale transform. Transformation equations are(origin in the new matrix = center of the transformed image + current pan) :
                // newPosition.x = center.x - scale * (center.x - currentPos.x)
                //newPosition.y = center.y - scale * (center.y - currentPos.y)
                var newOffsetX = (long)(point.X - deltaTransform * (point.X - CurrentOffsetX) + 0.5);
                var newOffsetY = (long)(point.Y - deltaTransform * (point.Y - CurrentOffsetY) + 0.5);

                // The order x, y, zoom matches SetPositionAndScale(double[]) and the start values
                // given to the animation.
                double[] target = new double[] { newOffsetX, newOffsetY, zoom };

                if (AnimationEnabled)
                {
                    // targetZoom is set only on the animated path. It stays set until
                    // Animation_Finished sees the current sequence, or until Pan or
                    // StopCurrentAnimation clears it.
                    targetZoom = zoom;
                    var animation = new SpringAnimation();
                    CurrentAnimation = animation;
                    // Assigning CurrentAnimation disposes the previous animation and unhooks it.
                    // Storing the returned sequence id marks this animation as the one whose
                    // callbacks are applied.
                    CurrentAnimationSequence = animation.Start(new double[] { CurrentOffsetX, CurrentOffsetY, CurrentZoom }, target, null);
                }
                else
                {
                    SetPositionAndScale(target);
                }
            }
        }

        /// <summary>
        /// Calculates new zoom based on delta or fallback to CurrentZoom
        /// </summary>
        /// <param name="delta"></param>
        /// <returns></returns>
        private double CalcNewZoom(double delta)
        {
            // A positive delta multiplies by 1+delta and a negative delta divides by 1+|delta|, so
            // equal steps up and down cancel: 2.0 becomes 2.2 at +0.1 and returns to 2.0 at -0.1.
            // A delta of 0 leaves the zoom unchanged.
            double zoom;

            if (targetZoom.HasValue)
            {
                zoom = targetZoom.Value;
            }
            else
            {
                zoom = CurrentZoom;
            }

            // update zoom
            if (delta > 0)
            {
                zoom *= (delta + 1);
            }
            else if (delta < 0)
            {
                zoom /= (-delta + 1);
            }

            return zoom;
        }

        /// <summary>
        /// Handles only calls that arrive on a thread other than the control's. A call already on
        /// the UI thread returns without clearing targetZoom or raising ImagePositioningFinished.
        /// </summary>
        private void Animation_Finished(object sender, AnimationBase.AnimationFinishedEventArgs e)
        {
            if (!displayClientControl.InvokeRequired)
            {
                return;
            }

            displayClientControl.Invoke((MethodInvoker)(() =>
                {
                    // A replaced animation that finishes late carries an old sequence id and is
                    // ignored, so it cannot clear the target of the newer one.
                    if (e.SequenceId == CurrentAnimationSequence)
                    {
                        targetZoom = null;

                        ImagePositioningFinished?.Invoke(displayClientControl, EventArgs.Empty);
                    }
                }));
        }

        private void Animation_ValuesChanged(object sender, AnimationBase.AnimationValuesChangedEventArgs e)
        {
            // At least x and y are needed. Pan sends two values and the zoom paths send three;
            // when the call is already on the UI thread, it is ignored here.
            if (e.NewValues == null || e.NewValues.Length < 2 || !displayClientControl.InvokeRequired)
            {
                return;
            }

            try
            {
                // Invoke blocks the animation thread until the UI thread has applied the values.
                displayClientControl.Invoke(
                    (MethodInvoker)(() =>
                        {
                            if (e.SequenceId == CurrentAnimationSequence)
                            {
                                SetPositionAndScale(e.NewValues);
                            }
                        }));
            }
            catch (ObjectDisposedException)
            {
                // Zeroing the sequence makes any later callback fail the id check, and a value of
                // 0 does not raise ImagePositioningStarted.
                CurrentAnimation.Stop();
                CurrentAnimationSequence = 0;

                // the control can be disposed during the backgroud animation process
            }
        }

        /// <summary>
        /// This is the single point where the view changes. CurrentZoom and the offsets are read
        /// from the stored copy, not back from the zoom layer. The event fires on every assignment,
        /// even if the matrix is unchanged.
        /// </summary>
        public Matrix ZoomLayerTransform
        {
            get { return internalZoomLayerTransform; }
            set
            {
                internalZoomLayerTransform = value;
                zoomLayer.Transformation = value.ToDrawing2dMatrix();

                // Fires the ZoomMatrixChanged event if in registered.
                ZoomMatrixChanged?.Invoke(
                    this,
                    new MediaMatrixEventArgs(internalZoomLayerTransform));
            }
        }

        /// <summary>
        /// Resolved from the service locator on every access; if the service or its settings are
        /// missing, Use360ScanRotationFormat is false.
        /// </summary>
        private IConfigurationService configurationService => MapsServices.GetService<IConfigurationService>();

        private IViewerSettings viewerSettings => configurationService?.GetSettings<Rendario.Applications.Perseus.Interfaces.IViewerSettings>();

        private bool Use360ScanRotationFormat =>
            viewerSettings != null && viewerSettings.Use360ScanRotationFormat;
        
        /// <summary>
        /// A null profile, or a profile without PanAndZoom settings, leaves existing bindings and
        /// the stored profile untouched. The profile is kept so that RotationAdjustmentIsAllowed
        /// can rebind rotation later.
        /// </summary>
        public void BindInputs(InputBindingCollection inputBindings, InputsProfil inputProfil)
        {
            

            // Returns before any binding is made, so a profile that arrives later must be passed
            // in through this method again.
            if (inputProfil == null || inputProfil.PanAndZoom == null) return;

            currentProfil = inputProfil;

            // The ControlMode values cast to int here are the indices this layer later receives
            // back for those inputs.
            InputsHelper.BindInputViewerFunction(displayClientControl, this,(int)ControlMode.Pan,
                    inputProfil.PanAndZoom.Pan);
            if (rotationAdjustmentIsAllowed)
            {
                InputsHelper.BindInputViewerFunction(
                    displayClientControl, this, (int)ControlMode.RotatePan,
                    inputProfil.PanAndZoom.RotateView);
            }

            InputsHelper.BindInputViewerFunction(displayClientControl, this, (int)ControlMode.ZoomRegion,
                    inputProfil.PanAndZoom.ZoomArea);
            InputsHelper.BindInputViewerFunction(displayClientControl, this, (int)ControlMode.Zoom,
                    inputProfil.PanAndZoom.ZoomCoarse);
            InputsHelper.BindInputViewerFunction(displayClientControl, this, (int)ControlMode.FineZoom,
                    inputProfil.PanAndZoom.ZoomFine);

            // Hotkeys go into the caller's InputBindingCollection and drive the center zoom
            // commands created in the constructor.
            InputsHelper.BindHotKeys(inputBindings, ZoomPlusAtCenterCommand, inputProfil.PanAndZoom.ZoomPlus);
            InputsHelper.BindHotKeys(inputBindings, ZoomMinusAtCenterCommand, inputProfil.PanAndZoom.ZoomMinus);
        }

        /// <summary>
        /// Removes only the mouse bindings; hotkeys added to the InputBindingCollection and the
        /// stored profile stay as they are.
        /// </summary>
        public void UnbindInputs()
        {
            displayClientControl.UnbindMouse(this, (int)ControlMode.Pan);
            displayClientControl.UnbindMouse(this, (int)ControlMode.RotatePan);
            displayClientControl.UnbindMouse(this, (int)ControlMode.ZoomRegion);
            displayClientControl.UnbindMouse(this, (int)ControlMode.Zoom);
            displayClientControl.UnbindMouse(this, (int)ControlMode.FineZoom);
        }

        /// <summary>
        /// point0 is where the drag began and point1 is the current position, which is applied at
        /// once. Returning true claims the drag. An unknown index resets the mode to None and
        /// returns false.
        /// </summary>
        public override bool DragStarted(
            ILayerMgrInternal mgr, Rectangle client, Point point0, Point point1, int index)
        {
            currentControlMode = (ControlMode)index;
            switch (index)
            {
                case (int)ControlMode.RotatePan:
                    displayClientControl.Cursor = this.GetRotateCursor();
                    return PanningDragStarted(client, point0, point1, currentControlMode);
                case (int)ControlMode.Pan:
                    displayClientControl.Cursor = this.GetDragCursor();
                    return PanningDragStarted(client, point0, point1, currentControlMode);
                case (int)ControlMode.ZoomRegion:
                    return ZoomWindowDragStarted(point0, point1);
                case (int)ControlMode.Zoom:
                    // Coarse zoom changes the scale by 10% per move event; fine zoom changes it by
                    // 1%.
                    return ZoomDragStarted(point0, point1, 0.1);
                case (int)ControlMode.FineZoom:
                    return ZoomDragStarted(point0, point1, 0.01);

            }
            currentControlMode = ControlMode.None;
            return false;
        }

        public override void MouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            // Ignores moves unless a drag started by this layer left drag state behind.
            if (!dragRectangle.HasValue && !lastDragPoint.HasValue && !lastDragZoomPoint.HasValue) return;

            // Routing is by index, but panning and rotating share one handler that uses the stored
            // mode to tell them apart.
            switch (index)
            {
                case (int)ControlMode.Pan:
                case (int)ControlMode.RotatePan:
                    PanningMouseMoved(client, point, currentControlMode);
                    break;
                case (int)ControlMode.ZoomRegion:
                    ZoomWindowMouseMoved(point);
                    break;
                case (int)ControlMode.Zoom:
                    ZoomMouseMoved(point, 0.1);
                    break;
                case (int)ControlMode.FineZoom:
                    ZoomMouseMoved(point, 0.01);
                    break;
            }

        }

        /// <summary>
        /// The finally block resets the mode, restores the default cursor and raises
        /// PanZoomFinished. It runs even on the early return when no drag state exists, and when a
        /// handler throws.
        /// </summary>
        public override void MouseUp(ILayerMgrInternal mgr, Rectangle client, Point point)
        {
            try
            {
                if (!dragRectangle.HasValue && !lastDragPoint.HasValue && !lastDragZoomPoint.HasValue) return;
                switch (currentControlMode)
                {
                    case ControlMode.Pan:
                        Invalidate();
                        break;
                    case ControlMode.RotatePan:
                        RotationDragStopped?.Invoke(this, EventArgs.Empty);
                        Invalidate();
                        break;
                    case ControlMode.ZoomRegion:
                        ZoomWindowMouseUp(client);
                        break;
                    case ControlMode.Zoom:
                    case ControlMode.FineZoom:
                        ZoomMouseUp();
                        break;
                }

                // Clearing all drag state makes later MouseMoved calls do nothing until the next
                // DragStarted.
                dragRectangle = null;
                lastDragPoint = null;
                lastDragZoomPoint = null;
            }
            finally
            {
                currentControlMode = ControlMode.None;
                displayClientControl.Cursor = Cursors.Default;
                PanZoomFinished?.Invoke(this, EventArgs.Empty);

            }
        }

        /// <summary>
        /// The hover cursor for Pan is Hand, while DragStarted switches to the drag cursor once
        /// panning begins.
        /// </summary>
        public override Cursor OnSetCursor(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            if (!CanOverrideCursor)
                return base.OnSetCursor(mgr, client, point, index);

            switch (index)
            {
                case (int)ControlMode.RotatePan:
                    return this.GetRotateCursor();
                case (int)ControlMode.Pan:
                    return Cursors.Hand;
                case (int)ControlMode.ZoomRegion:
                    return Cursors.Cross;
                case (int)ControlMode.FineZoom:
                case (int)ControlMode.Zoom:
                    return Cursors.NoMove2D;
            }
            return base.OnSetCursor(mgr, client, point, index);
        }

        /// <summary>
        /// dragRectangle's X and Y hold the grab point relative to the image offset, and its Width
        /// and Height later hold the new offset. Example: a press at (300,200) with offset (100,50)
        /// stores (200,150). Moving to (350,260) yields an offset of (150,110), so the image
        /// follows the cursor by (50,60).
        /// </summary>
        private bool PanningDragStarted(Rectangle client, Point point0, Point point1, ControlMode mode)
        {
            lastDragPoint = new System.Windows.Point(point0.X, point0.Y);
            dragRectangle = new RectangleD(point0.X - CurrentOffsetX, point0.Y - CurrentOffsetY, 0, 0);

            if (mode == ControlMode.RotatePan)
                Rotate(client, point1);
            else
                Pan(point1);

            return true;
        }

        /// <summary>
        /// Each move event applies one step; rotation uses the client rectangle to find its center.
        /// </summary>
        private void PanningMouseMoved(Rectangle client, Point point, ControlMode mode)
        {
            if (mode == ControlMode.RotatePan)
                Rotate(client, point);
            else
                Pan( point);
        }

        /// <summary>
        /// Needs the grab point stored by PanningDragStarted and does nothing without it.
        /// </summary>
        private void Pan(Point point)
        {
            if (!dragRectangle.HasValue) return;

            dragRectangle = new RectangleD(dragRectangle.Value.X, dragRectangle.Value.Y,
                point.X - dragRectangle.Value.X, point.Y - dragRectangle.Value.Y);
            var offsetX = dragRectangle.Value.Width;
            var offsetY = dragRectangle.Value.Height;

            var values =new double[] { CurrentOffsetX, CurrentOffsetY };
            var target = new double[] { offsetX, offsetY };
            Pan(values, target);
        }

        /// <summary>
        /// Clears targetZoom so that the next wheel step starts from the real CurrentZoom. The
        /// animated path does not set a new targetZoom.
        /// </summary>
        public void Pan(double[] startValues, double[] endValues)
        {
            if (targetZoom.HasValue)
            {
                targetZoom = null;
            }

            if (AnimationEnabled)
            {
                var animation = new SpringAnimation();
                CurrentAnimation = animation;
                CurrentAnimationSequence = animation.Start(startValues, endValues, null);
            }
            else
            {
                SetPositionAndScale(endValues);
            }
        }

        /// <summary>
        /// Rotates using mouse coordinates.
        /// </summary>
        private void Rotate(Rectangle client, Point point)
        {
            // this method makes no sense if we haven't got a start point for the rotation (after mouse down)
            if (!lastDragPoint.HasValue) return;

            // Each step measures the cursor's angle and the previous point's angle about the
            // client center with Atan2 in degrees, then applies the difference rounded to 0.1.
            // Screen y grows downward, so moving from center+(100,0) to center+(0,100) gives +90.
            var newPos = new System.Windows.Point(point.X, point.Y);
            rotationalCenter = new System.Windows.Point(client.Left + client.Width / 2, client.Top + client.Height / 2); // center of BPMcontrol
            var c1 = newPos.Y - rotationalCenter.Y;
            var d1 = newPos.X - rotationalCenter.X;
            var a1 = 180.0f * Math.Atan2(c1, d1) / Math.PI;

            var c = lastDragPoint.Value.Y - rotationalCenter.Y;
            var d = lastDragPoint.Value.X - rotationalCenter.X;
            var a = 180.0f * Math.Atan2(c, d) / Math.PI;

            var angle = Math.Round(a1 - a, 1);
            // A running zoom animation is stopped before rotating; otherwise its callbacks would
            // rebuild the matrix from the old offsets and undo the turn about the client center.
            if (targetZoom.HasValue)
            {
                CurrentAnimation.Stop();
            }
            Rotate(angle, rotationalCenter);
            // The previous point advances even when Rotate rejected the step for being outside the
            // limits.
            lastDragPoint = newPos;
        }

        /// <summary>
        /// The zoom anchor stays at the press point for the whole drag, while lastDragZoomPoint
        /// follows the cursor.
        /// </summary>
        private bool ZoomDragStarted(Point point0, Point point1, double delta)
        {
            centerZoomPoint = point0;
            lastDragZoomPoint = new System.Windows.Point(point0.X, point0.Y);
            DragZoom(point1, delta);
            return true;
        }

        private void DragZoom(Point point, double delta)
        {
            if (!centerZoomPoint.HasValue || !lastDragZoomPoint.HasValue) return;
            // zoom factor = mouse move along vertical axis
            var zoomfactor = lastDragZoomPoint.Value.Y - point.Y > 0 ? delta : -delta;
            ZoomAtPoint_Internal(zoomfactor, centerZoomPoint.Value);
            lastDragZoomPoint = new System.Windows.Point(point.X, point.Y);
            Invalidate();
        }

        private void ZoomMouseMoved(Point point, double delta)
        {
            DragZoom(point,  delta);
        }

        private void ZoomMouseUp()
        {
            Invalidate();
        }

        /// <summary>
        /// In region mode dragRectangle holds screen coordinates with signed Width and Height. It
        /// is normalized only when drawn and on release.
        /// </summary>
        private void DragZoomWindow(Point point)
        {
            if (!dragRectangle.HasValue) return;
            dragRectangle = new RectangleD(dragRectangle.Value.X, dragRectangle.Value.Y,
                point.X - dragRectangle.Value.X, point.Y - dragRectangle.Value.Y);
            Invalidate();
        }

        private bool ZoomWindowDragStarted(Point point0, Point point1)
        {
            dragRectangle = new RectangleD(point0.X, point0.Y, 0, 0);
            DragZoomWindow(point1);
            return true;
        }

        private void ZoomWindowMouseMoved(Point point)
        {
            DragZoomWindow(point);
        }

        /// <summary>
        /// Fits the selection to the client while keeping the client's aspect ratio. Example:
        /// client 800x600, selection 100x150 at (200,100), zoom 1 and offset 0. The selection is
        /// relatively taller, so newZoom = 600/150 = 4 and centerOffsetX = (800-400)/2 = 200. That
        /// gives offsetX = -800+200 = -600 and offsetY = -400, which puts the selection centered
        /// and filling the height.
        /// </summary>
        private void ZoomWindowMouseUp(Rectangle client)
        {
            // calculate normalized rectangle out of the drag rectangle
            var newRect = NormalizeRectangle(dragRectangle.Value);
            
            double newZoom, centerOffsetX, centerOffsetY;
            // keep aspect ratio of viewer window, so we get the same zoom in x and y
            if (newRect.Width / newRect.Height < (double)client.Width / (double)client.Height)
            {
                // set zoom based on rectangle height
                newZoom = (CurrentZoom * client.Height) / Math.Max(newRect.Height, 1);

                // When clamped, the selection is resized about its center to the extent the
                // clamped zoom shows. With MaxZoom 2 in the example above, the height becomes
                // 600/2 = 300 and Y moves up by 75.
                if (ApplyZoomLimits(ref newZoom))
                {
                    // adjust new rectangle so it has the same proportions like the client
                    int newHeight = (int)(CurrentZoom * client.Height / newZoom + 0.5);
                    newRect.Y -= (newHeight - newRect.Height) / 2;
                    newRect.Height = newHeight;
                }
                // center new offsets
                centerOffsetX = (client.Width - (client.Height * newRect.Width) / Math.Max(newRect.Height, 1)) / 2;
                centerOffsetY = 0;
            }
            else
            {
                // set zoom based on rectangle width
                newZoom = (CurrentZoom * client.Width) / Math.Max(newRect.Width, 1);

                if (ApplyZoomLimits(ref newZoom))
                {
                    // adjust new rectangle so it has the same proportions like the client
                    int newWidth = (int)(CurrentZoom * client.Width / newZoom + 0.5);
                    newRect.X -= (newWidth - newRect.Width) / 2;
                    newRect.Width = newWidth;
                }
                // center new offsets
                centerOffsetX = 0;
                // The leftover height of the fitted selection is split equally above and below it.
                centerOffsetY = (client.Height - (client.Width * newRect.Height) / Math.Max(newRect.Width, 1)) / 2;
            }
            //calculate offsets after scale transform. Transformation equations are(origin in the new matrix = center of the transformed image + current pan) :
            // newPosition.x = center.x - scale * (center.x - currentPos.x)
            //newPosition.y = center.y - scale * (center.y - currentPos.y)
            var offsetX = (int)((CurrentOffsetX - newRect.Left) / CurrentZoom * newZoom + centerOffsetX + 0.5);
            var offsetY = (int)((CurrentOffsetY - newRect.Top) / CurrentZoom * newZoom + centerOffsetY + 0.5);
            var target = new double[] { offsetX, offsetY ,newZoom};

            if (AnimationEnabled)
            {
                targetZoom = newZoom;
                var animation = new SpringAnimation();
                CurrentAnimation = animation;
                CurrentAnimationSequence = animation.Start(new double[] { CurrentOffsetX, CurrentOffsetY, CurrentZoom }, target, null);
            }
            else
            {
                SetPositionAndScale(target);
            }

            // Drag state is cleared here as well as in MouseUp.
            dragRectangle = null;
            lastDragPoint = null;
            Invalidate();
        }

        /// <summary>
        /// The Graphics passed in is disposed by the using block once drawing is done.
        /// </summary>
        public override void Draw(ILayerMgrInternal mgr, Graphics gfx, Rectangle client, Rectangle dirty)
        {
            using (gfx)
            {
                DrawCore(gfx);
            }
        }

        private void DrawCore(Graphics gfx)
        {
            // perform draw methods for PAN&ZOOM tool
            if (currentControlMode == ControlMode.ZoomRegion && dragRectangle.HasValue)
            {
                // The same normalization as on release, so the dashed outline matches the area
                // that will be zoomed.
                var rect = NormalizeRectangle(dragRectangle.Value);
                gfx.DrawRectangle(zoomWindowPen,
                    Convert.ToSingle(rect.X), Convert.ToSingle(rect.Y),
                    Convert.ToSingle(rect.Width), Convert.ToSingle(rect.Height));
            }
            // overlay for PAN&ROTATE tool
            if (currentControlMode == ControlMode.RotatePan)
            {
                // The original transform is restored in finally so that anything drawn afterwards
                // with this Graphics is not rotated.
                var orgMatrix = gfx.Transform;
                try
                {
                    // The overlay is turned by the total Rotation about rotationalCenter, so the
                    // cross and the dial turn together with the image.
                    var transform = new System.Windows.Media.Matrix();
                    transform.RotateAt(Rotation,
                        rotationalCenter.X,
                        rotationalCenter.Y);
                    gfx.Transform = transform.ToDrawing2dMatrix();

                    // the rotation background circle
                    gfx.FillEllipse(
                        rotateBackGroundBrush,
                        (float)(rotationalCenter.X - 100.0),
                        (float)(rotationalCenter.Y - 100.0),
                        rotationMarkBackgroundSize, rotationMarkBackgroundSize);

                    // "axis" lines - the rotation cross
                    gfx.DrawLine(rotateAxisPen,
                        (float)(rotationalCenter.X - 100.0),
                        (float)rotationalCenter.Y,
                        (float)(rotationalCenter.X - 40.0),
                        (float)rotationalCenter.Y);
                    // Each cross arm runs from 40 to 100 pixels from the center, leaving the
                    // middle free for the angle text.
                    gfx.DrawLine(rotateAxisPen,
                        (float)(rotationalCenter.X + 40.0),
                        (float)rotationalCenter.Y,
                        (float)(rotationalCenter.X + 100.0),
                        (float)rotationalCenter.Y);
                    gfx.DrawLine(rotateAxisPen,
                        (float)rotationalCenter.X,
                        (float)(rotationalCenter.Y - 100.0),
                        (float)rotationalCenter.X,
                        (float)(rotationalCenter.Y - 40.0));
                    gfx.DrawLine(rotateAxisPen,
                        (float)rotationalCenter.X,
                        (float)(rotationalCenter.Y + 40.0),
                        (float)rotationalCenter.X,
                        (float)(rotationalCenter.Y + 100.0));

                    // the dial indicator
                    gfx.DrawArc(
                        rotateDialPen,
                        (float)(rotationalCenter.X - 20.0), (float)(rotationalCenter.Y - 20.0), rotationMarkCircleSize, rotationMarkCircleSize,
                        -60, 290);

                }
                finally
                {
                    gfx.Transform = orgMatrix;
                }

                // the textual indicator
                double angleValue = Rotation;
                if (Use360ScanRotationFormat)
                {
                    // keep angle between 0/360 degrees
                    if (angleValue < 0)
                        angleValue += 360;
                }
                else
                {
                    // keep angle between -180/180 degrees
                    if (angleValue > 180)
                        angleValue -= 360;
                    if (angleValue < -180)
                        angleValue += 360;
                }
                string angle = angleValue.ToString("0.0");
                // The size is measured without the degree sign, so the drawn string is centered on
                // its number part.
                var angleSize = gfx.MeasureString(angle, rotateTextFont);
                var anglePoint = new System.Windows.Point(rotationalCenter.X - angleSize.Width / 2, rotationalCenter.Y - angleSize.Height / 2);
                gfx.DrawString(angle + "°", rotateTextFont, rotateTextBrush, anglePoint.ToPointF());
            }
        }

        /// <summary>
        /// Runs once from the constructor; every pen, brush and font used by DrawCore is created
        /// here.
        /// </summary>
        private void InitializeDrawResources()
        {
            var color = Color.FromArgb(255, Color.White);

            zoomWindowPen = new Pen(Color.Yellow);
            zoomWindowPen.DashPattern = new float[] { 4, 2 };

            rotateDialPen = new Pen(color, 1.0f);
            // The arrow cap marks the end of the dial arc drawn in DrawCore.
            rotateDialPen.CustomEndCap = new System.Drawing.Drawing2D.AdjustableArrowCap(5, 5);
            rotateDialPen.StartCap = System.Drawing.Drawing2D.LineCap.Flat;

            rotateAxisPen = new Pen(color, 1.0f);

            // Alpha 128 makes the rotation disc half-transparent black over the image.
            rotateBackGroundBrush = new SolidBrush(Color.FromArgb(128, Color.Black));
            rotateTextBrush = new SolidBrush(color);
            rotateTextFont = new Font(SystemFonts.DefaultFont.FontFamily, 8, GraphicsUnit.Point);
        }

        public override void MouseWheel(ILayerMgrInternal mgr, Rectangle client, Point point, double delta, int index)
        {
            // Deltas that round to zero at one decimal place are ignored. Indices other than Zoom
            // and FineZoom do nothing.
            if (Maps.Common.Types.Decimal.DoubleEqualsWithPrecision(delta, 0, 1))
            {
                return;
            }

            if (index == (int)ControlMode.FineZoom)
            {
                // Fine zoom takes a tenth of the wheel delta: 0.5 multiplies the zoom by 1.5 in
                // coarse mode and by 1.05 in fine mode.
                delta /= 10.0;
                ZoomAtPoint_Internal(delta, point);
            }
            else if (index == (int)ControlMode.Zoom)
            {
                ZoomAtPoint_Internal(delta, point);
            }
        }

        public void ZoomAtPoint(double delta, Point point)
        {
            ZoomAtPoint_Internal(delta, point);
        }

        public void ZoomAtCenter(double delta)
        {
            // The center of the control's client rectangle is used as the fixed point.
            var point = new Point(displayClientControl.ClientRectangle.X + displayClientControl.ClientRectangle.Width/2, displayClientControl.ClientRectangle.Y + displayClientControl.ClientRectangle.Height/2);
            ZoomAtPoint_Internal(delta, point);
        }

        /// <summary>
        /// Only RotateTo and Rotate(double, Point) change this value. SetPositionAndScale and
        /// SetImageCoordinates set the matrix angle without touching it.
        /// </summary>
        public double Rotation { get; private set; } = 0.0;

        public Angle RotationAngle { get { return new Angle(Rotation, AngleUnit.Degrees); } }

        public double GetScale() => ZoomLayerTransform.GetScale();

        /// <summary>
        /// The % keeps the sign, so 370 becomes 10 and -370 becomes -10. The matrix is rebuilt with
        /// this angle about the image origin, keeping the current scale and offsets.
        /// </summary>
        public void RotateTo(float rotationAngle)
        {
            Rotation = rotationAngle % 360;
            ApplyRotationLimits();
            SetPositionAndScale(null, null, null, Rotation);
        }

        public void Rotate(double diffAngle, System.Windows.Point rotationCenter)
        {
            // The limits are checked against the wrapped angle; a step that fails leaves both the
            // angle and the matrix unchanged.
            var newAngle = (Rotation + diffAngle) % 360.0;
            if (!CheckRotationLimits(newAngle))
            {
                return;
            }
            Rotation = newAngle;

            var trans = ZoomLayerTransform.Clone();
            // Moving the center to the origin, rotating, and moving it back keeps the point at
            // rotationCenter fixed on screen while the existing scale and offset are kept.
            trans.Translate(-rotationCenter.X, -rotationCenter.Y);
            trans.Rotate(diffAngle);
            trans.Translate(rotationCenter.X, rotationCenter.Y);
            ZoomLayerTransform = trans;
        }

        /// <summary>
        /// position the image. values contain x,y in microns and zoom factor
        /// </summary>
        /// <param name="values"></param>
        private void SetPositionAndScale(double[] values)
        {
            // At most three entries are read; the angle always comes from the current matrix, so a
            // fourth entry is not used.
            SetPositionAndScale(values[0], values[1], values.Length > 2 ? values[2] : (double?)null, null);
        }

        /// <summary>
        /// Null arguments keep the current value. This goes through Pan, so it animates when
        /// AnimationEnabled is true and clears targetZoom.
        /// </summary>
        public void SetPositionAndScaleWithAnimation(double? x, double? y, double? scale, double? angle)
        {
            var currentValues = new double[] { CurrentOffsetX, CurrentOffsetY, CurrentZoom, MatrixUtilities.GetAngle(ZoomLayerTransform).GetValue(AngleUnit.Degrees) };
            var targetValues = new double[] { x ?? currentValues[0], y ?? currentValues[1], scale ?? currentValues[2], angle ?? currentValues[3] };

            Pan(currentValues, targetValues);
        }

        /// <summary>
        /// Builds a fresh matrix: uniform scale, then rotation about the origin, then translation.
        /// x and y are therefore the screen position of the image origin. Missing arguments are
        /// read from the current matrix first.
        /// </summary>
        public void SetPositionAndScale(double? x = null, double? y = null, double? scale = null, double? angle = null)
        {
            if (!scale.HasValue) // default if not set by optional argument. implicit zoom
                scale = CurrentZoom;
            if (!x.HasValue)
                x = CurrentOffsetX;
            if (!y.HasValue)
                y = CurrentOffsetY;
            if (!angle.HasValue)
                angle = MatrixUtilities.GetAngle(ZoomLayerTransform).GetValue(AngleUnit.Degrees);

            var trans = new Matrix();
            trans.Scale(scale.Value, scale.Value);
            trans.Rotate(angle.Value);
            trans.Translate(x.Value, y.Value);
            ZoomLayerTransform = trans;

        }

        #region properties
        /// <summary>
        /// The offsets are truncated to whole units when cast to long; every zoom and pan
        /// calculation works from these values.
        /// </summary>
        private double CurrentZoom => ZoomLayerTransform.GetScale();

        private long CurrentOffsetX => (long)ZoomLayerTransform.OffsetX;

        private long CurrentOffsetY => (long)ZoomLayerTransform.OffsetY;

        #endregion

        private Matrix internalZoomLayerTransform;
        private readonly ZoomLayer zoomLayer;
        private ControlMode currentControlMode = ControlMode.None;
        public readonly DisplayClientControl displayClientControl;
        private InputsProfil currentProfil;

        #region slider handling

        private AnimationBase animationInstance;

        /// <summary>
        /// Every assignment unhooks and disposes the previous animation, so only one animation ever
        /// feeds values. The zoom-out completion handler is unhooked here too, and assigning null,
        /// as in Dispose, stops callbacks altogether.
        /// </summary>
        private AnimationBase CurrentAnimation
        {
            get => animationInstance;
            set
            {
                if (animationInstance != null)
                {
                    animationInstance.ValuesChanged -= Animation_ValuesChanged;
                    animationInstance.Finished -= Animation_Finished;
                    animationInstance.Finished -= ZoomOutAnimationFinished;
                    // A disposed animation never raises Finished, so a replaced zoom-out releases
                    // its lock here.
                    if (animationInstance == zoomOutAnimation)
                    {
                        zoomOutAnimation = null;
                        lockZoomOutToCoordinates.Unlock();
                    }
                    animationInstance.Dispose();
                }
                animationInstance = value;
                if (animationInstance != null)
                {
                    animationInstance.ValuesChanged += Animation_ValuesChanged;
                    animationInstance.Finished += Animation_Finished;
                }
            }
        }

        /// <summary>
        /// Affects only moves started after the change; a running animation continues.
        /// </summary>
        public bool AnimationEnabled
        {
            get { return animationEnabled; }
            set { animationEnabled = value; }
        }

        private int currentAnimationSequence;

        /// <summary>
        /// 0 means no animation is tracked. Any non-zero value raises ImagePositioningStarted, and
        /// ImagePositioningFinished follows from Animation_Finished.
        /// </summary>
        public int CurrentAnimationSequence
        {
            get { return currentAnimationSequence; }
            set
            {
                currentAnimationSequence = value;
                if (currentAnimationSequence != 0 && ImagePositioningStarted != null)
                {
                    ImagePositioningStarted(this, EventArgs.Empty);
                }
            }
        }

        #endregion slider handling

        /// <summary>
        /// rect is where the image bounds should land on screen. Only the widths set the scale, for
        /// example 400/2000 = 0.2. The matrix angle is reset to 0.
        /// </summary>
        public void SetImageCoordinates(Rectangle rect, Rectangle imageBounds)
        {
            SetPositionAndScale(
                rect.Left, // new offset x
                rect.Top, // new offset y
                rect.Width / (float)imageBounds.Width, // new scalefactor
                0.0); // new angle
        }

        #region IMapsCommands properties

        public IMapsCommand ZoomPlusAtCenterCommand { get; }
        public IMapsCommand ZoomMinusAtCenterCommand { get; }
        
        #endregion

        #region bind methods

        /// <summary>
        /// Enabling rebinds rotation only if BindInputs has stored a profile, while disabling
        /// unbinds it at once. The stored profile is assumed to have PanAndZoom, which BindInputs
        /// checks before storing it.
        /// </summary>
        public bool RotationAdjustmentIsAllowed
        {
            get { return rotationAdjustmentIsAllowed; }
            set
            {
                rotationAdjustmentIsAllowed = value;
                if (rotationAdjustmentIsAllowed)
                {
                    if (currentProfil != null)
                    {
                        InputsHelper.BindInputViewerFunction(
                            displayClientControl, this, (int)ControlMode.RotatePan,
                            currentProfil.PanAndZoom.RotateView);
                    }
                }
                else
                {
                    displayClientControl.UnbindMouse(this, (int)ControlMode.RotatePan);
                }
            }
        }
        #endregion

        public event EventHandler ImagePositioningStarted;

        public event EventHandler ImagePositioningFinished;

        public event EventHandler PanZoomFinished;

        public void ZoomToFullWindow()
        {
            ZoomToFullWindow(AnimationEnabled);
        }

        public void ZoomToFullWindow(bool useAnimation)
        {
            // Fits the image width to the client width with the image origin at (0,0). For
            // example, 800/4000 gives 0.2. ApplyZoomLimits is not applied, so the result can be
            // below MinZoom.
            var zoom = displayClientControl.ClientRectangle.Width / (double)displayClientControl.ImageBounds.Width;

            var target = new double[] { 0, 0, zoom };

            // This path does not set targetZoom, so a wheel step during the animation starts from
            // the zoom shown at that moment.
            if (useAnimation)
            {
                var animation = new SpringAnimation();
                CurrentAnimation = animation;
                CurrentAnimationSequence = animation.Start(new double[] { CurrentOffsetX, CurrentOffsetY, CurrentZoom }, target, null);
            }
            else
            {
                SetPositionAndScale(target);
            }
        }

        /// <summary>
        /// Fits by the side that limits the image and never animates. Example: client 800x600 and
        /// image 4000x2000 have ratios 2 and 1.33, so the zoom is 800/4000 = 0.2. The image origin
        /// is placed at the client center.
        /// </summary>
        public void ZoomToFullWindow(SizeLength imageSize)
        {
            double zoom;

            // keep aspect ratio
            if ((imageSize.Width.RawValue/imageSize.Height.RawValue) >=
                ((double) displayClientControl.ClientRectangle.Width/(double) displayClientControl.ClientRectangle.Height))
            {
                zoom = displayClientControl.ClientRectangle.Width / imageSize.Width.RawValue;
            }
            else
            {
                zoom = displayClientControl.ClientRectangle.Height / imageSize.Height.RawValue;
            }

            SetPositionAndScale(new[]
                {
                    displayClientControl.ClientRectangle.Width / 2,
                    displayClientControl.ClientRectangle.Height / 2,
                    zoom
                });
        }

        /// <summary>
        /// Held for the duration of an animated zoom-out, so a second animated call while one is
        /// running throws InvalidOperationException.
        /// </summary>
        private readonly SimpleLock lockZoomOutToCoordinates = new SimpleLock();

        // The zoom-out animation that holds lockZoomOutToCoordinates; null while the lock is free.
        private AnimationBase zoomOutAnimation;

        /// <summary>
        /// The zoom comes from rect.Width over the image width, as in SetImageCoordinates.
        /// onFinished travels as the animation context and is called from ZoomOutAnimationFinished;
        /// without animation it is called synchronously after the move.
        /// </summary>
        public void ZoomOutToCoordinates(Rectangle rect, EventHandler onFinished)
        {
            var zoom = rect.Width / (double)displayClientControl.ImageBounds.Width;
            var target = new double[] { rect.Left, rect.Top, zoom };

            if (AnimationEnabled)
            {
                if (!lockZoomOutToCoordinates.Lock())
                    throw new InvalidOperationException();
                try
                {
                    var animation = new SpringAnimation();
                    CurrentAnimation = animation;
                    zoomOutAnimation = animation;
                    CurrentAnimation.Finished += ZoomOutAnimationFinished;
                    CurrentAnimationSequence = animation.Start(new double[] { CurrentOffsetX, CurrentOffsetY, CurrentZoom }, target, onFinished);
                }
                catch (Exception)
                {
                    // Undoes the lock and tracking state set above before rethrowing, so a failed
                    // start does not block later zoom-outs.
                    CurrentAnimationSequence = 0;
                    zoomOutAnimation = null;
                    lockZoomOutToCoordinates.Unlock();
                    CurrentAnimation.Finished -= ZoomOutAnimationFinished;
                    throw;
                }
            }
            else
            {
                SetPositionAndScale(target);

                if (onFinished != null)
                {
                    onFinished(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The handler is removed first so it runs at most once. The rest runs on the UI thread
        /// because it compares against fields that the UI thread updates.
        /// </summary>
        private void ZoomOutAnimationFinished(object sender, AnimationBase.AnimationFinishedEventArgs e)
        {
            CurrentAnimation.Finished -= ZoomOutAnimationFinished;

            displayClientControl.Invoke((MethodInvoker)(() =>
                {
                    // The lock is released and onFinished is called only if this animation was not
                    // superseded. Sequence ids restart at 1 in every new animation, so the sender is
                    // compared too: the CurrentAnimation setter has already released the lock of a
                    // replaced zoom-out.
                    if (sender == zoomOutAnimation && e.SequenceId == CurrentAnimationSequence)
                    {
                        zoomOutAnimation = null;
                        lockZoomOutToCoordinates.Unlock();

                        // The context is the onFinished handler passed to Start in
                        // ZoomOutToCoordinates.
                        EventHandler onFinished = e.Context as EventHandler;

                        if (onFinished != null)
                        {
                            onFinished(this, EventArgs.Empty);
                        }
                    }
                }));
        }

        /// <summary>
        /// Zeroing the sequence makes pending value callbacks ignored. Clearing targetZoom lets the
        /// next zoom step start from the zoom currently shown.
        /// </summary>
        public void StopCurrentAnimation()
        {
            CurrentAnimation.Stop();
            CurrentAnimationSequence = 0;
            targetZoom = null;
        }

        /// <summary>
        /// Runs only once. Clearing CurrentAnimation disposes any running animation, unhooks its
        /// handlers and releases a held zoom-out lock.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposeCalled)
            {
                CurrentAnimation = null;

                base.Dispose(disposing);
                disposeCalled = true;
            }
        }

        private bool disposeCalled;

        #region Drawing resources
        // pen for zoom window drawing
        private Pen zoomWindowPen;
        // pen to draw rotation dial
        private Pen rotateDialPen;
        // pen to draw rotation axis
        private Pen rotateAxisPen;
        // solid brush for the rotation dial background
        private Brush rotateBackGroundBrush;
        // solid brush for the angle text
        private Brush rotateTextBrush;
        // font for the angle text
        private Font rotateTextFont;
        // measurments for the drawn elements(related to point(100, 100))
        private const float rotationMarkCrossSize = 100;
        /// <summary>
        /// This is the diameter of the dial arc, which DrawCore places 20 pixels, half of it, from
        /// the center.
        /// </summary>
        private const float rotationMarkCircleSize = 40;
        /// <summary>
        /// This is the diameter of the background disc, twice the 100-pixel offset DrawCore uses to
        /// center it.
        /// </summary>
        private const float rotationMarkBackgroundSize = 200;
        #endregion Drawing resources

        #region field

        /// <summary>
        /// mouse start position for zoom window
        /// </summary>
        private RectangleD? dragRectangle;
        /// <summary>
        /// minimum rotation angle
        /// </summary>
        private float? minRotation;
        /// <summary>
        /// maximum rotation angle
        /// </summary>
        private float? maxRotation;
        /// <summary>
        /// last Mouse position
        /// </summary>
        private System.Windows.Point? lastDragPoint;
        /// <summary>
        /// start mouse poisition of zooming
        /// </summary>
        private System.Windows.Point? lastDragZoomPoint;
        /// <summary>
        /// center point of drag zooming
        /// </summary>
        private System.Drawing.Point? centerZoomPoint;
        /// <summary>
        /// target zoom of the running animation
        /// </summary>
        private System.Nullable<double> targetZoom;

        #endregion field

        /// <summary>
        /// Replaces any running animation with a FlyoverAnimation that is given this layer.
        /// targetZoom is not set, so wheel zoom during the flight starts from the zoom currently
        /// shown.
        /// </summary>
        internal void FlyoverPositionAndScale(PointLength currentPoint, PointLength targetPoint, double startScale, double endScale)
        {
            var animation = new FlyoverAnimation(this);
            CurrentAnimation = animation;
            CurrentAnimationSequence = animation.Start(currentPoint, targetPoint, startScale, endScale, null);
        }
    }
}
