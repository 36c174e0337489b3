/*
 * Turns mouse presses, drags, moves and releases on the viewer into transient drawing state
 * (rulers, lines, angle measurements, freehand paths, area rectangles, and layer moves or
 * resizes), repaints through Invalidate after each change, and raises events carrying stage
 * coordinates when a gesture ends. The tool in use comes in as an int index cast to Functions.
 * MouseDown or DragStarted store it in CurrentInteractionFunction, and MouseMoved and MouseUp then
 * read it. A gesture runs DragStarted, then MouseMoved repeatedly, then MouseUp, with fields such
 * as activeRuler, activeLine, areaSelection, freeHandDrawPoints and currentDrag carrying the state
 * between these calls. An angle measurement spans two gestures, tracked by angleMeasureCounter.
 * The pens and brushes used for painting are created on first read and reused afterwards.
 */
namespace Maps.UI.Views.ViewerControlComponents
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Windows;
    using System.Windows.Forms;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;
    using Rendario.Imaging.DisplayClient;
    using Rendario.Types;
    using Maps.Common.Extensions;
    using Maps.Common.Utils;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Services;
    using Maps.UI.ViewModels;
    using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
    using Length = Rendario.Applications.Perseus.Base.Types.Length;
    using Matrix = System.Windows.Media.Matrix;
    using Point = System.Drawing.Point;
    using Size = System.Drawing.Size;

    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        /// <summary>
        /// Uses the descriptor's label colour, or white when none is set, always fully opaque. The
        /// cached brush is replaced only when CompareRGB reports that its colour no longer matches,
        /// so the alpha of the source colour never forces a new brush.
        /// </summary>
        private SolidBrush LabelBrush
        {
            get
            {
                var black = FovDescriptor.LabelTextColor ?? Color.White;
                if (labelBrush == null || !CompareRGB(labelBrush.Color, black))
                {
                    labelBrush = new SolidBrush(Color.FromArgb(255, black));
                }

                return labelBrush;
            }
        }

        /// <summary>
        /// Created on first read with width ZeroPenWidth and reused on every later read.
        /// </summary>
        private Pen CenterCrossPen
        {
            get { return centerCrossPen ?? (centerCrossPen = new Pen(Color.Gray, ZeroPenWidth)); }
        }

        private Color MeasurementToolBackgroundColor
        {
            get { return Color.LightSlateGray; }
        }

        /// <summary>
        /// Created on first read with width ZeroPenWidth and reused on every later read.
        /// </summary>
        private Pen StageDiameterPen
        {
            get { return stageDiameterPen ?? (stageDiameterPen = new Pen(Color.White, ZeroPenWidth)); }
        }

        /// <summary>
        /// Thin white pen with an open arrowhead at the line end. Arrow cap sizes scale with pen
        /// width, so this 5×5 cap is about 5 px across.
        /// </summary>
        private Pen RotationDialPen
        {
            get
            {
                if (rotationDialPen == null)
                {
                    rotationDialPen = new Pen(Color.White, 1);
                    rotationDialPen.CustomEndCap = new AdjustableArrowCap(5, 5, false);
                    rotationDialPen.StartCap = LineCap.Flat;
                }
                return rotationDialPen;
            }
        }

        /// <summary>
        /// Black 3-px pen drawn behind the white dial pen. Its 2×2 cap, scaled by the width of 3,
        /// spans about 6 px, so the black arrowhead outlines the white one.
        /// </summary>
        private Pen RotationOutlineDialPen
        {
            get
            {
                if (rotationDialOutlinePen == null)
                {
                    rotationDialOutlinePen = new Pen(Color.Black, 3);
                    rotationDialOutlinePen.CustomEndCap = new AdjustableArrowCap(2, 2, false);
                    rotationDialOutlinePen.StartCap = LineCap.Flat;
                }
                return rotationDialOutlinePen;
            }
        }

        /// <summary>
        /// Returns the scale bar's border brush, so the rotation control and the scale bar share
        /// one brush.
        /// </summary>
        private Brush RotationControlBackground
        {
            get { return this.scalebarDrawingTools.ScaleBarBorderBrush; }
        }

        public override void CoordinatesChanged(ILayerMgrInternal mgr, Rectangle client)
        {
        }

        /// <summary>
        /// Raised from MouseUp when a plain area selection with nonzero width and height is
        /// released.
        /// </summary>
        public event EventHandler<AreaSelectionEventArgs> AreaSelected;
        /// <summary>
        /// Raised at the start of every DragStarted call, before the data check and before any tool
        /// is chosen.
        /// </summary>
        public event EventHandler DragHasStarted;

        protected void OnDragHasStarted()
        {
            DragHasStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// DragStarted reads this layer to decide what a MoveImage or MoveResize_SelectRegion drag
        /// acts on. Assigning the same instance again skips the repaint.
        /// </summary>
        public ILayer ActiveLayer
        {
            get { return activeLayer; }
            set
            {
                if (!ReferenceEquals(activeLayer, value))
                {
                    activeLayer = value;
                    Invalidate();
                }
            }
        }

        private void ResetToDefaultControlRequested(object sender, EventArgs eventArgs)
        {
            ResetPointPolygon();
        }

        /// <summary>
        /// Sends the current viewer rotation along with the stage position, so receivers know how
        /// the view was turned when the point was picked.
        /// </summary>
        private void OnStagePointSelected(Position stagePositionSelected)
        {
            this.StagePointSelected?.Invoke(
                this,
                new ViewerStagePositionEventArgs(
                    stagePositionSelected,
                    viewportTransform.GetViewerRotation().ToBaseType()));
        }

        /// <summary>
        /// Clearing cursorGraphics lets the next UpdateCustomMousePolygon call adopt whatever
        /// graphic it is given.
        /// </summary>
        private void ResetPointPolygon()
        {
            this.cursorGraphics = null;
            stagePointGraphic.Clear();
            Invalidate();
        }

        #region DrawingLayer

        /// <summary>
        /// Starts a drag gesture for the tool given by index, with point0 as the press position and
        /// point1 as the position where the drag was detected. Returns true when a tool took the
        /// drag. Each branch sets up the state that MouseMoved updates and MouseUp finishes.
        /// </summary>
        public override bool DragStarted(
            ILayerMgrInternal mgr,
            Rectangle client,
            Point point0,
            Point point1,
            int index)
        {
            OnDragHasStarted();
            // Without data no tool starts and the method returns false, even though DragHasStarted
            // has already fired.
            if (data != null)
            {
                // Stored before branching, so MouseMoved can see when a later move arrives with a
                // different index and then drop the unfinished tool.
                this.CurrentInteractionFunction = (Functions)index;

                if (index == (int)Functions.DrawRuler)
                {
                    // Ruler, line and line-select points go through ViewToStageWithRotation, while
                    // freehand and point-selection paths use ViewToStage.
                    PointD startPoint = viewportTransform.ViewToStageWithRotation(point0);
                    PointD endPoint = viewportTransform.ViewToStageWithRotation(point1);

                    activeRuler = new RulerDefinition();
                    activeRuler.PointA = new PointLength(startPoint.X, startPoint.Y, LinearUnit.Meters);
                    activeRuler.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                    Invalidate();
                    return true;
                }
                else if (index == (int)Functions.DrawLine)
                {
                    PointD startPoint = viewportTransform.ViewToStageWithRotation(point0);
                    PointD endPoint = viewportTransform.ViewToStageWithRotation(point1);
                    
                    activeLine = new LineDefinition();
                    activeLine.PointA = new PointLength(startPoint.X, startPoint.Y, LinearUnit.Meters);
                    activeLine.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                    activeLine.Color = newTilesColor;
                    Invalidate();
                    return true;
                }
                else if (index == (int)Functions.LineSelect)
                {
                    PointD startPoint = viewportTransform.ViewToStageWithRotation(point0);
                    PointD endPoint = viewportTransform.ViewToStageWithRotation(point1);

                    activeLine = new LineDefinition();
                    activeLine.PointA = new PointLength(startPoint.X, startPoint.Y, LinearUnit.Meters);
                    activeLine.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                    activeLine.Color = newTilesColor;
                    Invalidate();
                    return true;
                }
                else if (index == (int)Functions.FreeHandDraw || index == (int)Functions.FreeHandAreaDraw)
                {
                    // Both ends are stored. For FreeHandDraw, the first MouseMoved replaces the
                    // end point and keeps the start point at both ends of the list.
                    PointD startPoint = viewportTransform.ViewToStage(point0);
                    freeHandDrawPoints.Add(new PointLength(startPoint.X, startPoint.Y, LinearUnit.Meters));

                    PointD endPoint = viewportTransform.ViewToStage(point1);
                    freeHandDrawPoints.Add(new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters));
                    Invalidate();
                    return true;
                }
                else if (index == (int)Functions.DrawingCreateTiles || index == (int)Functions.DrawingCreateEllipseTiles)
                {
                    // The rectangle stays in view pixels while dragging and may have a negative
                    // width or height. MouseUp normalizes it and converts it to stage units.
                    areaSelection = new AreaSelection();

                    var size = new Size(point1.X - point0.X, point1.Y - point0.Y);
                    // The equality holds only when Shift is the sole modifier pressed, so Shift
                    // together with Ctrl draws a free rectangle.
                    if (Control.ModifierKeys == Keys.Shift)
                    {
                        size = InnerSquare(size);
                    }

                    areaSelection.Rectangle = new Rectangle(point0.X, point0.Y, size.Width, size.Height);

                    if (index == (int)Functions.DrawingCreateEllipseTiles)
                    {
                        areaSelection.Shape = AreaSelection.Shapes.Ellipse;
                    }
                    else
                    {
                        areaSelection.Shape = AreaSelection.Shapes.Rectangle;
                    }
                    areaSelection.Operation = AreaSelection.Operations.CreateTiles;
                    Invalidate();
                    return true;
                }
                else if (index == (int)Functions.MoveImage || index == (int)Functions.MoveResize_SelectRegion)
                {
                    // A move or resize starts only if the active layer can be dragged and is
                    // visible, its parent is visible, its opacity is above zero, it is not in the
                    // ignore list, it allows moving or resizing, and it is locked neither in the
                    // pyramid provider nor in the lock service.
                    var dragLayer = ActiveLayer as IDragLayer;
                    if (dragLayer != null &&
                        dragLayer.Visible &&
                        dragLayer.ParentVisible &&
                        dragLayer.Opacity > 0)
                    {
                        if (LayerIgnoreList == null || !LayerIgnoreList.Contains(dragLayer))
                        {
                            if (dragLayer.CanResize || dragLayer.CanMove)
                            {
                                if (!ImagePyramidProvider.IsLocked(dragLayer.Guid) &&
                                    !this.layerLockService[dragLayer.Guid].IsLocked)
                                {
                                    // The handler is looked up at the press point, while DragStart
                                    // receives the point where the drag was detected.
                                    DragHandler dragHandler = DragHandler.GetDragHandlerAtPoint(dragLayer, this, point0, viewportTransform, ProjectData);
                                    if (dragHandler != null)
                                    {
                                        // A layer that can only be resized still accepts a handler
                                        // whose mode is not Move, such as a resize grip. A Move
                                        // handler needs CanMove.
                                        if (dragLayer.CanMove || dragHandler.Mode != DragHandler.DragMode.Move)
                                        {
                                            currentDrag = dragHandler;
                                            // These subscriptions let the handler request repaints
                                            // and tile-layer resizes while the drag runs. MouseUp
                                            // finishes the drag and releases currentDrag.
                                            currentDrag.RepaintNeeded += currentDrag_RepaintNeeded;
                                            currentDrag.ResizeTileLayer += currentDrag_ResizeTileLayer;
                                            currentDrag.DragStart(point1, viewportTransform);
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Also reached when MoveImage or MoveResize_SelectRegion found no drag handler.
                // MoveResize_SelectRegion then falls back to a rectangular area selection, while
                // MoveImage gets none and returns false.
                if (index == (int)Functions.AreaSelect || index == (int)Functions.MoveResize_SelectRegion)
                {
                    areaSelection = new AreaSelection();

                    var size = new Size(point1.X - point0.X, point1.Y - point0.Y);

                    areaSelection.Rectangle = new Rectangle(point0.X, point0.Y, size.Width, size.Height);
                    areaSelection.Shape = AreaSelection.Shapes.Rectangle;
                    areaSelection.Operation = AreaSelection.Operations.AreaSelection;
                    Invalidate();
                    return true;
                }
                else if (index == (int)Functions.CreateAnnotation)
                {
                    areaSelection = new AreaSelection();

                    var size = new Size(point1.X - point0.X, point1.Y - point0.Y);

                    areaSelection.Rectangle = new Rectangle(point0.X, point0.Y, size.Width, size.Height);
                    areaSelection.Operation = AreaSelection.Operations.CreateAnnotation;
                    Invalidate();
                    return true;
                }
                else if (index == (int)(Functions.AngleMeasure) && angleMeasureCounter == 0)
                {
                    angleMeasureDefinition = new AngleMeasureDefinition();
                    PointD startPoint = viewportTransform.ViewToStageWithRotation(point0);
                    angleMeasureDefinition.PointA = new PointLength(startPoint.X, startPoint.Y, LinearUnit.Meters);
                    angleMeasureCounter = 1;
                    Invalidate();
                    return true;
                }
            }
            return false;
        }

        private void currentDrag_RepaintNeeded(object sender, EventArgs e)
        {
            Invalidate();
        }

        public event EventHandler<ResizeTileLayerEventArgs> ResizeTileLayer;
        /// <summary>
        /// Returns false when nothing is subscribed. Otherwise returns the Success value that a
        /// subscriber set on the shared args.
        /// </summary>
        private bool OnResizeTileLayer(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
        {
            EventHandler<ResizeTileLayerEventArgs> handler = ResizeTileLayer;
            if (handler != null)
            {
                var args = new ResizeTileLayerEventArgs(tileLayer, totalFieldSize, left, up);
                handler(this, args);
                return args.Success;
            }

            return false;
        }

        /// <summary>
        /// Passes the resize request from the drag handler out through ResizeTileLayer and writes
        /// the outcome back into the handler's own args.
        /// </summary>
        private void currentDrag_ResizeTileLayer(object sender, DragHandler.ResizeTileLayerEventArgs e)
        {
            e.Success = OnResizeTileLayer(e.TileLayer, e.TotalFieldSize, e.Left, e.Up);
        }

        /// <summary>
        /// Called for each pointer move. Forwards the move to an active layer drag, then updates
        /// whichever transient shape matches index. Several blocks test index on its own, so more
        /// than one can run in a single call.
        /// </summary>
        public override void MouseMoved(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            if (currentDrag != null)
            {
                currentDrag.Drag(point, viewportTransform);
            }

            if (CurrentInteractionFunction != null)
            {
                // A move that reports a different tool than the one that started the gesture ends
                // the gesture and calls the Clear helpers for the ruler, line, angle and freehand
                // state.
                if ((int)this.CurrentInteractionFunction != index)
                {
                    this.CurrentInteractionFunction = null;
                    ClearRuler();
                    ClearLine();
                    ClearAngleMeasurement();
                    ClearFreeHand();
                }
            }

            if ((index == (int)Functions.DrawingCreateTiles || index == (int)Functions.DrawingCreateEllipseTiles) && areaSelection != null)
            {
                // The new size is measured from the fixed corner set in DragStarted. With the
                // corner at (100, 50) and the pointer at (60, 90), the size is (-40, 40).
                var size = new Size(point.X - areaSelection.Rectangle.X, point.Y - areaSelection.Rectangle.Y);
                if (Control.ModifierKeys == Keys.Shift)
                {
                    size = InnerSquare(size);
                }
                areaSelection.Rectangle.Size = size;
                Invalidate();
            }

            // MoveImage is listed so that a rectangle started by MoveResize_SelectRegion keeps
            // resizing, even though MoveImage never creates a selection itself.
            if (index == (int)Functions.AreaSelect || index == (int)Functions.MoveResize_SelectRegion || index == (int)Functions.MoveImage)
            {
                if(areaSelection != null)
                {
                    var size = new Size(point.X - areaSelection.Rectangle.X, point.Y - areaSelection.Rectangle.Y);
                    areaSelection.Rectangle.Size = size;
                    Invalidate();
                }
            }

            if (index == (int)Functions.DrawRuler && activeRuler != null)
            {
                PointD endPoint = viewportTransform.ViewToStageWithRotation(point);
                activeRuler.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                Invalidate();
            }

            if (index == (int)Functions.DrawLine && activeLine != null)
            {
                PointD endPoint = viewportTransform.ViewToStageWithRotation(point);
                activeLine.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                Invalidate();
            }

            if (index == (int)Functions.LineSelect && activeLine != null)
            {
                PointD endPoint = viewportTransform.ViewToStageWithRotation(point);
                activeLine.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                Invalidate();
            }

            // Keeps the path closed by holding the first point at both ends. From [S, E], a move
            // to P1 gives [S, P1, S], and a move to P2 then gives [S, P1, P2, S].
            if (index == (int)Functions.FreeHandDraw && freeHandDrawPoints.Count > 0)
            {
                PointD nextStagePoint = viewportTransform.ViewToStage(point);

                PointLength currentPoint = freeHandDrawPoints[0];
                freeHandDrawPoints.RemoveAt(freeHandDrawPoints.Count - 1);
                freeHandDrawPoints.Add(new PointLength(nextStagePoint.X, nextStagePoint.Y, LinearUnit.Meters));
                freeHandDrawPoints.Add(currentPoint);

                Invalidate();
            }

            // Each move position is appended as it is, with no closing copy of the first point.
            if (index == (int)Functions.FreeHandAreaDraw)
            {
                PointD nextStagePoint = viewportTransform.ViewToStage(point);

                freeHandDrawPoints.Add(new PointLength(nextStagePoint.X, nextStagePoint.Y, LinearUnit.Meters));
                Invalidate();
            }

            if (index == (int)Functions.CreateAnnotation && areaSelection != null)
            {
                var size = new Size(point.X - areaSelection.Rectangle.X, point.Y - areaSelection.Rectangle.Y);
                areaSelection.Rectangle.Size = size;
                Invalidate();
            }

            // While the counter is 1, point B follows the pointer until the release fixes it.
            if (index == (int)Functions.AngleMeasure && angleMeasureDefinition != null && angleMeasureCounter == 1)
            {
                PointD endPoint = viewportTransform.ViewToStageWithRotation(point);
                angleMeasureDefinition.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                Invalidate();
            }
        }

        /// <summary>
        /// Lets point C follow the pointer once A and B are fixed (counter 2), before the click
        /// that sets C.
        /// </summary>
        public void setAngleDragged(Point point)
        {
            if (this.angleMeasureDefinition != null
                && angleMeasureDefinition.PointA != null
                && angleMeasureDefinition.PointB != null
                && angleMeasureCounter == 2)
            {
                PointD endPoint = viewportTransform.ViewToStageWithRotation(point);
                angleMeasureDefinition.PointC = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                Invalidate();
            }
        }

        /// <summary>
        /// AngleMeasure with data claims the press and returns without calling the base class.
        /// SelectPoint and StampTiles record their mode and then defer to the base class. Any other
        /// index clears the mode.
        /// </summary>
        public override bool MouseDown(
            ILayerMgrInternal mgr,
            Rectangle client,
            Point point,
            int index)
        {
            if (data != null && index == (int)(Functions.AngleMeasure))
            {
                CurrentInteractionFunction = Functions.AngleMeasure;
                return true;
            }
            else if (index == (int)Functions.SelectPoint)
            {
                CurrentInteractionFunction = Functions.SelectPoint;
            }
            else if (index == (int)Functions.StampTiles)
            {
                CurrentInteractionFunction = Functions.StampTiles;
            }
            else
            {
                CurrentInteractionFunction = null;
            }

            return base.MouseDown(mgr, client, point, index);
        }

        /// <summary>
        /// The first call after ResetPointPolygon adopts graphic and switches to SelectPoint. Later
        /// calls keep that first graphic and ignore the argument until the next reset.
        /// </summary>
        public void UpdateCustomMousePolygon(Point mouseLocation, StagePointGraphic graphic)
        {
            if (this.cursorGraphics == null)
            {
                this.cursorGraphics = graphic;
                this.CurrentInteractionFunction = Functions.SelectPoint;
            }

            this.stagePointGraphic.Clear();

            if (this.cursorGraphics != null)
            {
                foreach (var point in this.cursorGraphics.OffsetPolygon)
                {
                    // Each offset is applied in stage metres around the pointer's stage position,
                    // then mapped back to view pixels. Convert.ToInt32 rounds to the nearest
                    // integer, with halves going to the even neighbour.
                    PointD stagePoint = viewportTransform.ViewToStage(mouseLocation);

                    stagePoint.X += point.X.Value.Meters;

                    stagePoint.Y += point.Y.Value.Meters;

                    var viewPoint = viewportTransform.StageToView(new System.Windows.Point(stagePoint.X, stagePoint.Y));

                    this.stagePointGraphic.Add(new Point(Convert.ToInt32(viewPoint.X), Convert.ToInt32(viewPoint.Y)));
                }

                // Turns the outline by the negative viewer rotation around the pointer and
                // truncates back to integers. With a viewer rotation of 90°, a point 10 px right
                // of the pointer moves to 10 px above it.
                if (!this.cursorGraphics.UseViewerRotation)
                {
                    var matrix = new Matrix();
                    matrix.RotateAt(-viewportTransform.GetViewerRotation().GetValue(AngleUnit.Degrees), mouseLocation.X, mouseLocation.Y);
                    var winPoints = this.stagePointGraphic.Select(drawPoint => new System.Windows.Point(drawPoint.X, drawPoint.Y)).ToArray();
                    matrix.Transform(winPoints);

                    var newDrawPoints = new List<Point>();
                    foreach (var winPoint in winPoints)
                    {
                        newDrawPoints.Add(new Point((int)winPoint.X, (int)winPoint.Y));
                    }

                    this.stagePointGraphic = newDrawPoints.ToList();
                }
            }

            Invalidate();
        }

        /// <summary>
        /// Only the SelectPoint mode reacts. The click is converted with ViewToStage and reported
        /// through StagePointSelected.
        /// </summary>
        public void MouseClickComplete(Point point)
        {
            if (CurrentInteractionFunction != null)
            {
                if (CurrentInteractionFunction == Functions.SelectPoint)
                {
                    PointD stagePoint = viewportTransform.ViewToStage(point);
                    var stagePositionSelected = new Position(
                        new Length(stagePoint.X, Length.LengthUnit.Meters),
                        new Length(stagePoint.Y, Length.LengthUnit.Meters));
                    this.OnStagePointSelected(stagePositionSelected);
                }
            }
        }

        /// <summary>
        /// Ends the gesture. It first finishes either a layer drag or an area rectangle, then
        /// completes the measurement, line or freehand tool named by CurrentInteractionFunction.
        /// Completed results go out through the matching events.
        /// </summary>
        public override void MouseUp(
            ILayerMgrInternal mgr,
            Rectangle client,
            Point point)
        {
            // When a layer drag was active, the area-selection branch is skipped, although the
            // tool-specific steps below still run.
            if (currentDrag != null)
            {
                currentDrag.DragFinish(point, viewportTransform);
                currentDrag = null;
            }
            else if (areaSelection != null)
            {
                // A rectangle with zero width or height is discarded without raising an event.
                // This includes one that InnerSquare collapsed to zero.
                if (areaSelection.Rectangle.Width != 0 && areaSelection.Rectangle.Height != 0)
                {
                    // The normalized rectangle is stored back, so event receivers and later
                    // painting see positive sizes.
                    var rect = areaSelection.Rectangle = NormalizeRectangle(areaSelection.Rectangle);

                    var size = viewportTransform.ViewToStage(rect.Size);

                    // The centre is rounded with Math.Round's default half-to-even rule: a width
                    // of 5 gives 2.5, which rounds to 2.
                    var centerLocation = new Point(rect.Location.X + (int)Math.Round(rect.Size.Width / 2.0),
                        rect.Location.Y + (int)Math.Round(rect.Size.Height / 2.0));
                    var position = viewportTransform.ViewToStage(centerLocation);

                    // Rotates the stage centre about the stage origin by the negative viewer
                    // rotation, giving the centre in the viewer's rotated frame alongside the
                    // plain stage position.
                    var matrix = new Matrix();
                    matrix.Rotate(-viewportTransform.GetViewerRotation().GetValue(AngleUnit.Degrees));
                    System.Windows.Point[] winPoints = { new System.Windows.Point(position.X, position.Y) };
                    matrix.Transform(winPoints);

                    var originViewerRotation = new PointD(winPoints[0].X, winPoints[0].Y);
                    switch (areaSelection.Operation)
                    {
                        case AreaSelection.Operations.CreateTiles:
                            this.TileSetDrawn?.Invoke(this, new AreaSelectionEventArgs(this.ActiveLayer, position, originViewerRotation, size,
                                areaSelection.Rectangle, mgr, client,
                                point, viewportTransform.GetViewerRotation(),
                                areaSelection.Shape == AreaSelection.Shapes.Ellipse));
                            areaSelection = null;
                            Invalidate();
                            break;
                        case AreaSelection.Operations.CreateAnnotation:
                            this.AnnotationDrawn?.Invoke(
                                this,
                                new AnnotationDrawnEventArgs
                                {
                                    Origin = position,
                                    Size = size,
                                    ViewerRotation = viewportTransform.GetViewerRotation()
                                });
                            areaSelection = null;
                            Invalidate();
                            break;
                        // Unlike tiles and annotations, a plain area selection is kept after the
                        // event, so it stays drawn until UnSelectDrawingLayer or the next
                        // DragStarted replaces it.
                        case AreaSelection.Operations.AreaSelection:
                            this.AreaSelected?.Invoke(this, new AreaSelectionEventArgs(this.ActiveLayer, position, originViewerRotation, size,
                                areaSelection.Rectangle, mgr, client,
                                point, viewportTransform.GetViewerRotation()));
                            Invalidate();
                            break;
                    }
                }
                else
                {
                    // A click without a drag leaves a zero-sized rectangle, which is dropped here.
                    this.areaSelection = null;
                    Invalidate();
                }
            }

            // MouseUp gets no index, so the tool is taken from the mode stored by MouseDown or
            // DragStarted.
            if (CurrentInteractionFunction != null)
            {
                if (CurrentInteractionFunction == Functions.DrawRuler && activeRuler != null)
                {
                    PointD endPoint = viewportTransform.ViewToStageWithRotation(point);
                    activeRuler.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                    Invalidate();
                    this.MeasurementDrawn?.Invoke(
                        this,
                        new MeasurementDrawnEventArgs
                        {
                            Measurement =
                                MeasurementType
                                .Ruler,
                            Points =
                                new List<PointLength> {activeRuler.PointA, activeRuler.PointB},
                            ViewerRotation = viewportTransform.GetViewerRotation()
                        });
                    ClearRuler();
                }
                else if (CurrentInteractionFunction == Functions.DrawLine && activeLine != null)
                {
                    PointD endPoint = viewportTransform.ViewToStageWithRotation(point);
                    activeLine.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                    Invalidate();
                    this.MeasurementDrawn?.Invoke(
                        this,
                        new MeasurementDrawnEventArgs
                        {
                            Measurement =
                                MeasurementType
                                .Line,
                            Points =
                                new List<PointLength> { activeLine.PointA, activeLine.PointB },
                            ViewerRotation = viewportTransform.GetViewerRotation()
                        });
                    ClearLine();
                }
                else if (CurrentInteractionFunction == Functions.LineSelect && activeLine != null)
                {
                    PointD endPoint = viewportTransform.ViewToStageWithRotation(point);
                    activeLine.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                    Invalidate();
                    // Both ends take the current stage Z and a zero angle, so only X and Y come
                    // from the drawn line.
                    Position PointA = new Position(
                        activeLine.PointA.X.ToBaseType(),
                        activeLine.PointA.Y.ToBaseType(),
                        this.CurrentStagePosition.Z.ToBaseType(),
                        Angle.FromDegrees(0),
                        null,
                        null);
                    Position PointB = new Position(
                        activeLine.PointB.X.ToBaseType(),
                        activeLine.PointB.Y.ToBaseType(),
                        this.CurrentStagePosition.Z.ToBaseType(),
                        Angle.FromDegrees(0),
                        null,
                        null);
                    LineSelectionDrawn?.Invoke(this,
                        new Plugins.Interfaces.Services.LineSelectEventArgs(new List<Position> { PointA, PointB }, viewportTransform.GetViewerRotation().ToBaseType()));
                    ClearLine();
                }
                else if (CurrentInteractionFunction == Functions.AngleMeasure)
                {
                    // The first release fixes point B and moves the counter to 2. The next
                    // gesture's release fixes C and moves it to 3. Reaching 3 reports all three
                    // points and clears the measurement.
                    PointD endPoint = viewportTransform.ViewToStageWithRotation(point);

                    if (angleMeasureDefinition != null && angleMeasureCounter == 1)
                    {
                        angleMeasureDefinition.PointB = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                        angleMeasureCounter++;
                    }
                    else if (angleMeasureDefinition != null && angleMeasureCounter == 2)
                    {
                        angleMeasureDefinition.PointC = new PointLength(endPoint.X, endPoint.Y, LinearUnit.Meters);
                        angleMeasureCounter++;
                    }

                    if (angleMeasureDefinition != null && angleMeasureCounter == 3)
                    {
                        this.MeasurementDrawn?.Invoke(
                            this,
                            new MeasurementDrawnEventArgs
                            {
                                Measurement =
                                MeasurementType
                                .Angle,
                                Points = new List<PointLength>
                                {
                                    angleMeasureDefinition.PointA,
                                    angleMeasureDefinition.PointB,
                                    angleMeasureDefinition.PointC
                                },
                                ViewerRotation = viewportTransform.GetViewerRotation()
                            });
                        ClearAngleMeasurement();
                    }

                    Invalidate();
                }

                // Raised only when a freehand path has points. The mode decides which of the two
                // events fires, and ClearFreeHand runs after the subscribers return.
                if (freeHandDrawPoints.Count > 0)
                {
                    if (CurrentInteractionFunction == Functions.FreeHandAreaDraw)
                    {
                        FreeHandAreaSelected.Invoke(this, new FreeHandSelectionEventArgs(freeHandDrawPoints));
                    }
                    if (CurrentInteractionFunction == Functions.FreeHandDraw)
                    {
                        FreeHandSelected.Invoke(this, new FreeHandSelectionEventArgs(freeHandDrawPoints));
                    }
                    ClearFreeHand();
                }
                // The mode is reset after every release but a stamp's, so the next gesture must set
                // it again through MouseDown or DragStarted; the stamp outline stays for the next stamp.
                if (CurrentInteractionFunction != Functions.StampTiles)
                {
                    CurrentInteractionFunction = null;
                }
            }
        }

        /// <summary>
        /// Drops the rectangle kept after an AreaSelected event and repaints.
        /// </summary>
        public void UnSelectDrawingLayer()
        {
            this.areaSelection = null;
            Invalidate();
        }

        /// <summary>
        /// Flips a negative width or height and moves the origin so the same area is covered. X =
        /// 100 with Width = -30 becomes X = 70 with Width = 30.
        /// </summary>
        private static Rectangle NormalizeRectangle(Rectangle rect)
        {
            if (rect.Width < 0)
            {
                rect.Width = -rect.Width;
                rect.X -= rect.Width;
            }

            if (rect.Height < 0)
            {
                rect.Height = -rect.Height;
                rect.Y -= rect.Height;
            }

            return rect;
        }

        /// <summary>
        /// Shrinks the longer side to the length of the shorter one and keeps each side's
        /// direction. (40, -25) becomes (25, -25). If either side is 0, both become 0, because
        /// Math.Sign(0) is 0.
        /// </summary>
        private static Size InnerSquare(Size size)
        {
            if (Math.Abs(size.Width) < Math.Abs(size.Height))
            {
                size.Height = Math.Sign(size.Height) * Math.Abs(size.Width);
            }
            else
            {
                size.Width = Math.Sign(size.Width) * Math.Abs(size.Height);
            }

            return size;
        }

        /// <summary>
        /// Raised from MouseUp once a tile rectangle or ellipse, an annotation box, a ruler, line
        /// or angle measurement, or a line selection has been completed.
        /// </summary>
        public event EventHandler<AreaSelectionEventArgs> TileSetDrawn;
        public event EventHandler<AnnotationDrawnEventArgs> AnnotationDrawn;
        public event EventHandler<MeasurementDrawnEventArgs> MeasurementDrawn;
        public event EventHandler<LineSelectEventArgs> LineSelectionDrawn;
        #endregion
    }
}
