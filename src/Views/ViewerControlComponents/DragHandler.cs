/*
 * Turns mouse gestures in the map viewer into move, resize and rotate operations on a layer. The
 * static HitTestLayer classifies a view point against one layer: resize handle, edge, interior,
 * rotation lollipop, selectable sub-region and hit tiles. GetDragHandlerAtPoint uses that result,
 * plus lock and license checks, to choose a DragMode and cursor, and builds a handler or returns
 * null. The caller then calls DragStart once, Drag for each pointer position and DragFinish at
 * release. Moves and rotations go through a preview-then-dragging event cycle before being applied
 * to the dragged layer and to the other selected layers. A resize is built on a copy, ResizeLayer,
 * and applied to the real layer only once, in DragFinish.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using Rendario.Applications.Perseus.Base.Types;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Common.Types;
using PositionMode = Rendario.Common.Quantities.PositionMode;
using QuantityUnits = Rendario.Common.Quantities.QuantityUnits;
using SizeMode = Rendario.Common.Quantities.SizeMode;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rendario.Types;
using Rendario.Applications.Perseus.Base;
using Maps.Common;
using Rendario.Imaging.DisplayClient;
using Maps.Common.Extensions;
using Maps.UI.ViewModels;
using System.Windows.Forms;
using Maps.Common.Pyramid;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Common.Services;

using Maps.Plugins.Interfaces;
using Maps.Licensing.Interfaces;
using Maps.Common.TilingMath;
using EdgeMode = Rendario.Imaging.DisplayClient.EdgeMode;
using Position = Rendario.Applications.SAL.Position;
using AngleUnit = Rendario.Types.AngleUnit;

namespace Maps.UI.Views.ViewerControlComponents
{
    /// <summary>
    /// Holds the state of one drag gesture on one layer. The constructor is private, so instances
    /// come only from the GetDragHandlerAtPoint factories. An instance is used for exactly one
    /// DragStart/Drag/DragFinish sequence.
    /// </summary>
    class DragHandler
    {
        /// <summary>
        /// Resolved once in the constructor. Locking itself is checked separately in
        /// GetDragHandlerAtPoint through a freshly resolved service.
        /// </summary>
        public ILayerLockService LayerLockService { get; private set; }
        /// <summary>
        /// Both services are looked up again on every access rather than cached. DragStart switches
        /// the selection mode, and TryMove/TryDrag iterate the selection to carry other selected
        /// layers along.
        /// </summary>
        ISelectionModeToggle selectionModeToggle => MapsServices.GetService<ISelectionModeToggle>();
        ISelectionServiceHandler selectionService => MapsServices.GetService<ISelectionServiceHandler>();
        public IDragLayer DragLayer { get; private set; }
        /// <summary>
        /// The viewer-side layer object passed in by the factory: the drawing layer or the
        /// alignment dragging layer.
        /// </summary>
        public LayerImpl DraggingLayerImpl { get; private set; }
        /// <summary>
        /// Bit flags naming the handle side. Resize code tests them with masks, so a corner such as
        /// Left|Top drives both the horizontal and the vertical branch.
        /// </summary>
        public EdgeMode Edge { get; private set; }
        public DragMode Mode { get; private set; }
        /// <summary>
        /// Starts at None. HitMeasurePoint or HitMeasureLine upgrade it, and MoveLayer passes it on
        /// so MeasureMoving shifts one measurement point or the whole line.
        /// </summary>
        public DragMeasureMode MeasureMode { get; private set; }
        /// <summary>
        /// The layer's stage position minus the initial drag point, in the same metre units. For
        /// example, a stage position of (5, 3) with an initial point of (4, 1) gives (1, 2).
        /// </summary>
        public PointD DragPointOffset { get; private set; }
        /// <summary>
        /// In metres. For Resize it is the handle click in unrotated layer coordinates, matching
        /// what Drag computes on each call. For Move and Rotate it is a stage point, which the
        /// measurement hit tests compare against measurement points.
        /// </summary>
        public PointD InitialDragPoint { get; private set; }
        /// <summary>
        /// Screen point of the last processed Move step. TryMove measures from it, and Drag updates
        /// it afterwards, so each call applies only the increment since the previous call.
        /// </summary>
        public Point PreviousDragPoint { get; private set; }
        /// <summary>
        /// Forwarded to DragLayer.Resize in DragFinish. The alignment-layer factory passes null
        /// here.
        /// </summary>
        public PerseusProject PerseusProject { get; private set; }

        /// <summary>
        /// Captured in DragStart with R filled from the layer rotation. DragFinish subtracts it
        /// from the final position to report the total gesture delta.
        /// </summary>
        private Position startDragPosition;
        /// <summary>
        /// Static and overwritten by every constructor call. The static HitTestLayer reads it, so
        /// its zoomed-within-layer check runs only once some DragHandler has been constructed.
        /// </summary>
        private static IViewerService viewerService;



        /// <summary>
        /// Working copy edited during a Resize drag. It stays null in Move and Rotate modes.
        /// </summary>
        public IDragLayer ResizeLayer { get; private set; }

        /// <summary>
        /// Half of 45 degrees, so each resize-cursor direction claims a 45-degree band centred on
        /// 0, 45, 90 or 135 degrees.
        /// </summary>
        private const double Tolerance = 22.5;

        /// <summary>
        /// Captures the gesture's starting geometry and resolves services. It defaults to the move
        /// cursor and no measurement mode; factories override Cursor through an object initializer
        /// afterwards.
        /// </summary>
        private DragHandler(IDragLayer dragLayer, LayerImpl layerImpl, DragMode mode, EdgeMode edge, Point initialScreenPoint, PointD initialDragPoint, PerseusProject perseusProject)
        {
            Edge = edge;
            DragLayer = dragLayer;
            DraggingLayerImpl = layerImpl;
            Mode = mode;
            // InitialDragPoint is the real point, it might be overlayed on sample grid when dragging
            // But in the code DragPoint is always assumed to be on real layer rather than grid copies
            InitialDragPoint = initialDragPoint;
            PreviousDragPoint = initialScreenPoint;
            // Quantity casts take the raw stage coordinates so the subtraction happens in plain
            // PointD values.
            DragPointOffset = new PointD((Quantity)dragLayer.StagePosition.X, (Quantity)dragLayer.StagePosition.Y) - initialDragPoint;
            Cursor = Cursors.SizeAll;
            PerseusProject = perseusProject;
            LayerLockService = MapsServices.GetService<ILayerLockService>();
            viewerService = MapsServices.GetService<IViewerService>();
            // HitMeasureLine returns early unless MeasureMode is still None, so it must start
            // here.
            MeasureMode = DragMeasureMode.None;
        }

        /// <summary>
        /// Convenience overload that converts a System.Drawing point to a WPF point and delegates.
        /// </summary>
        public static HitTestResults HitTestLayer(IVisibleLayer visibleLayer, System.Drawing.Point clickPoint, ViewportTransform viewportTransform)
        {
            return HitTestLayer(visibleLayer, new System.Windows.Point(clickPoint.X, clickPoint.Y), viewportTransform);
        }

        /// <summary>
        /// Builds a HitTestResults through a fixed sequence. It first checks the lollipop and the
        /// sub-region, which happen even when the click lies outside the layer. It then rejects
        /// clicks whose 20-pixel neighbourhood misses the layer bounds. Next it classifies a handle
        /// or edge proximity, then the interior with normalized and per-tile positions, and finally
        /// whether the view is zoomed inside the layer.
        /// </summary>
        public static HitTestResults HitTestLayer(IVisibleLayer visibleLayer, System.Windows.Point clickPoint, ViewportTransform viewportTransform)
        {
            var result = new HitTestResults
            {
                Edge = EdgeMode.None,
                DragHandleHit = false
            };

            // Undoes the rotation so the later edge and bounds comparisons can be plain
            // axis-aligned min/max tests.
            var rotatedClickPoint = viewportTransform.RotatePointToLayer(visibleLayer, clickPoint);
            result.RotatedPoint = rotatedClickPoint;
            var rotatedClickPoint_f = new PointF((float)rotatedClickPoint.X, (float)rotatedClickPoint.Y);
            PointLength layerClick;
            // If the view point cannot be mapped into the layer, the caller gets the defaults
            // (Edge None, no handle hit) with only RotatedPoint filled in.
            try
            {
                layerClick = viewportTransform.ViewToLayerNoRotation(visibleLayer, rotatedClickPoint_f);
            }
            catch (InvalidOperationException)
            {
                return result; // if the click point can't be hit tested, skip the rest of the processing.
            }

            // A zero-size rectangle inflated by 10 on each side becomes a 20x20-pixel box around
            // the click. Converted into layer space, it lets edge detection fire within roughly 10
            // pixels of an edge.
            var layerClick_view = new RectangleF(rotatedClickPoint_f, new SizeF(0, 0));
            layerClick_view.Inflate(10, 10);  // when we are close to the edge limit
            FovRectangle bounds = visibleLayer.GetVisibleBounds();
            FovRectangle layerClick_layer = viewportTransform.ViewToLayerNoRotation(visibleLayer, layerClick_view);

            //If the visibleLayer is IRotatableLayer, detect if we hit the Rotation Lollipop
            IRotatableLayer rotatableLayer = visibleLayer as IRotatableLayer;
            // The lollipop test uses the original click point, not the rotated one, against the
            // layer's lollipop centre and radius.
            if (rotatableLayer != null && rotatableLayer.CanRotate)
            {
                result.HitedLollipop = IsMouseOverDragHandle(clickPoint, rotatableLayer.LollipopCenter, rotatableLayer.LollipopRadius);
            }

            ILayerWithSelectableSubRegion layerWithSubRegion = visibleLayer as ILayerWithSelectableSubRegion;

            // Check if within the layer's selectable subregion.  Do click subregion detection, even if not in view. This allows the subregion highlight to be updated
            // when the layer is susceptible to change due to changes in the viewer (i.e. changing brightness/contrast)
            if (layerWithSubRegion != null && layerWithSubRegion.SubRegionPolygon != null && layerWithSubRegion.SubRegionPolygon.Length >= 3)
            {
                // Check if click point is above sub region. To do this, convert the
                // sub region polygon to system windows points and do polygon intersection calc.
                var subRegionPolygonPts = new System.Windows.Point[layerWithSubRegion.SubRegionPolygon.Length];
                for (int i = 0; i < layerWithSubRegion.SubRegionPolygon.Length; i++)
                {
                    subRegionPolygonPts[i] = new System.Windows.Point(layerWithSubRegion.SubRegionPolygon[i].X, layerWithSubRegion.SubRegionPolygon[i].Y);
                }
                // The test square has corners one pixel either side of the click. The whole square
                // must be inside the polygon, so a click right on the polygon border does not
                // count.
                var roiSize1px = 1;

                var roiPoints = new System.Windows.Point[]
                {
                    new System.Windows.Point(clickPoint.X - roiSize1px, clickPoint.Y - roiSize1px),
                    new System.Windows.Point(clickPoint.X + roiSize1px, clickPoint.Y - roiSize1px),
                    new System.Windows.Point(clickPoint.X + roiSize1px, clickPoint.Y + roiSize1px),
                    new System.Windows.Point(clickPoint.X - roiSize1px, clickPoint.Y + roiSize1px)
                };
                // determine if the 1px^2 ROI is completely within the sub region. If so, set result.OverLayerSubRegion = true;
                result.OverLayerSubRegion = Pyramid.Utilities.IsPolygonAFullyContainedInPolygonB(roiPoints, subRegionPolygonPts);
            }

            // Layer Y grows upward (Top > Bottom). The click is rejected when the inflated box
            // lies entirely to one side of the bounds. For example, if the box's left side is at
            // or beyond the bounds' right side, it cannot touch the layer.
            if (layerClick_layer.Left.ToBaseType() >= bounds.Right.ToBaseType() || layerClick_layer.Right.ToBaseType() <= bounds.Left.ToBaseType() || layerClick_layer.Bottom.ToBaseType() >= bounds.Top.ToBaseType() || layerClick_layer.Top.ToBaseType() <= bounds.Bottom.ToBaseType())
            {
                return result;
            }
            // A handle hit takes priority over plain edge proximity and supplies the exact edge or
            // corner.
            if (visibleLayer is IDragLayer && IsDragHandleHit(visibleLayer as IDragLayer, clickPoint, out EdgeMode edgeHit))
            {
                result.DragHandleHit = true;
                result.Edge = edgeHit;
            }
            else
            {
                // An edge counts only when the box sticks out past that side but not past the
                // opposite one. A box wider than the whole layer therefore gets no horizontal
                // edge. Vertical flags are ORed in, so corners come out as combinations such as
                // Left|Bottom.
                if (layerClick_layer.Left.ToBaseType() < bounds.Left.ToBaseType() && layerClick_layer.Right.ToBaseType() < bounds.Right.ToBaseType())
                {
                    result.Edge = EdgeMode.Left;
                }
                else if (layerClick_layer.Right.ToBaseType() > bounds.Right.ToBaseType() && layerClick_layer.Left.ToBaseType() > bounds.Left.ToBaseType())
                {
                    result.Edge = EdgeMode.Right;
                }

                if (layerClick_layer.Bottom.ToBaseType() < bounds.Bottom.ToBaseType() && layerClick_layer.Top.ToBaseType() < bounds.Top.ToBaseType())
                {
                    result.Edge |= EdgeMode.Bottom;
                }
                else if (layerClick_layer.Top.ToBaseType() > bounds.Top.ToBaseType() && layerClick_layer.Bottom.ToBaseType() > bounds.Bottom.ToBaseType())
                {
                    result.Edge |= EdgeMode.Top;
                }
            }

            // Because && binds tighter than ||, this is true for a non-area annotation whose
            // inflated box contains the click, or for any click over the selectable sub-region.
            // This branch fills in no normalized positions or tile hits.
            if (visibleLayer is AnnotationLayer
                && !((AnnotationLayer)visibleLayer).IsArea
                && layerClick_layer.Contains(layerClick.X.ToPluginType(), layerClick.Y.ToPluginType())
                || result.OverLayerSubRegion)
            {
                result.InsideLayer = true;
            }
            else if (bounds.Contains(layerClick.X.ToPluginType(), layerClick.Y.ToPluginType()))
            {                
                result.InsideLayer = true;
                // fill in the normalized position in layer
                result.NormalizedXPosInLayer = (layerClick.X.ToBaseType() - bounds.Left.ToBaseType()) / bounds.Width.ToBaseType();
                result.NormalizedYPosInLayer = (bounds.Top.ToBaseType() - layerClick.Y.ToBaseType()) / bounds.Height.ToBaseType();
                
                TileLayer tileLayer = visibleLayer as TileLayer;
                if (tileLayer != null)
                {
                    // Tile height follows the scan aspect ratio. A tile width of 100 µm with a
                    // 1000x500 resolution gives 50 µm.
                    Rendario.Types.Length h = tileLayer.TileHfw / (double)tileLayer.ScanResolution.Width * tileLayer.ScanResolution.Height;
                    StagePositioning stagePos = new StagePositioning(new PointLength((double)(Quantity)tileLayer.Origin.X, (double)(Quantity)tileLayer.Origin.Y, LinearUnit.Meters), tileLayer.Columns, tileLayer.Rows, tileLayer.TileHfw, h, tileLayer.OverlapHorizontal, tileLayer.OverlapVertical);
                    // Every tile containing the click is added, so overlapping tiles can produce
                    // several entries. The first Tiles dimension (i) is reported as Column and the
                    // second (j) as Row.
                    for (int i = 0; i < tileLayer.Tiles.GetLength(0); i++)
                    {
                        for (int j = 0; j < tileLayer.Tiles.GetLength(1); j++)
                        {
                            RectangleLength tileArea = stagePos.GetTileArea_IgnoreScanRotation((uint)j, (uint)i);
                            // A tile's Location is its top-left corner and its area extends
                            // downward. A click belongs to the tile when X lies in [Location.X,
                            // Location.X + Width] and Y in [Location.Y - Height, Location.Y].
                            if (layerClick.X >= tileArea.Location.X && layerClick.X <= tileArea.Location.X + tileArea.Width
                                && layerClick.Y >= tileArea.Location.Y - tileArea.Height && layerClick.Y <= tileArea.Location.Y)
                            {
                                var hitTile = new HitTestTile
                                {
                                    Column = i,
                                    Row = j,
                                    NormalizedXPosInTile = (layerClick.X - tileArea.Location.X) / tileArea.Width,
                                    NormalizedYPosInTile = (tileArea.Location.Y - layerClick.Y) / tileArea.Height,
                                };
                                result.HitTiles.Add(hitTile);
                            }
                        }
                    }
                }

                // treat measurement layers with special settings
                if (result.Edge == EdgeMode.None && visibleLayer is MeasurementLayer)
                {
                    // Forcing an edge means a measurement layer never reaches the interior-move
                    // and zoom logic below. GetDragHandlerAtPoint then takes its edge branch,
                    // where a measurement drag needs a point or line hit.
                    result.Edge = EdgeMode.Bottom;
                }

                // Runs only for interior clicks with no edge or handle hit. A layer counts as
                // zoomed-within when none of its corner handles maps to a point fully inside the
                // viewer. A layer with no corner handles therefore also reports true.
                if ((result.Edge == EdgeMode.None) && (visibleLayer is IDragLayer))
                {
                    // 'Drag' mode occurs if the layer far enough into the layer (no edge mode gets hit)
                    IDragLayer draggableLayer = visibleLayer as IDragLayer;

                    // the view is zoomed within the layer when none of its corners lies fully inside the view
                    bool ResizeLayer = true;
                    if (viewerService != null)
                    {
                        foreach (var point in draggableLayer.DragPoints)
                        {
                            // only the corners are checked
                            if (point.Edge == EdgeMode.BottomLeft || point.Edge == EdgeMode.BottomRight || point.Edge == EdgeMode.TopLeft || point.Edge == EdgeMode.TopRight)
                            {
                                // Each corner handle's viewer position is mapped back to stage
                                // coordinates and wrapped in a zero-size rectangle, so the
                                // containment test checks a single point.
                                PointD viewerPoint = viewportTransform.ViewToStageWithRotation(new Point((int)point.ViewerPoint.X, (int)point.ViewerPoint.Y));
                                Rendario.Applications.Perseus.Base.Types.FovRectangle viewCorner = new Rendario.Applications.Perseus.Base.Types.FovRectangle(
                                    new Length(viewerPoint.X, Length.LengthUnit.Meters),
                                    new Length(viewerPoint.Y, Length.LengthUnit.Meters),
                                    new Length(0, Length.LengthUnit.Meters),
                                    new Length(0, Length.LengthUnit.Meters));

                                // a corner lies inside the view
                                if (viewerService.ContainsFully(viewCorner))
                                {
                                    ResizeLayer = false;
                                    break;
                                }
                            }
                        }
                        // Skipped entirely while viewerService is still null, leaving
                        // ZoomedWithinLayer at its default.
                        result.ZoomedWithinLayer = ResizeLayer;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true if the mouse is hovering over the Drag Handle
        /// </summary>
        /// <param name="mousePoint">Point where the mouse is hovering (in Viewer Space)</param>
        /// <param name="edgeHit">one of the <see cref="EdgeMode"/> describing which edge of the layer the drag handle uses</param>
        /// <returns></returns>
        private static bool IsDragHandleHit(IDragLayer dragLayer, System.Windows.Point mousePoint, out EdgeMode edgeHit)
        {
            // Handles are checked in DragPoints order and the first match wins. A matching handle
            // whose Edge is None still yields false.
            edgeHit = EdgeMode.None;
            foreach (var dragPoint in dragLayer.DragPoints)
            {
                if (IsMouseOverDragHandle(mousePoint, dragPoint.ViewerPoint, dragLayer.DragPointRadius))
                {
                    edgeHit = dragPoint.Edge;
                    break;
                }
            }
            return edgeHit != EdgeMode.None;
        }

        /// <summary>
        /// Returns true if the mouse is hovering over the Drag Handle point
        /// </summary>
        /// <param name="mousePoint">The mouse location</param>
        /// <param name="handlePoint">The handle's point</param>
        /// <param name="handleRadius">The active radius of the handle point</param>
        /// <returns></returns>
        private static bool IsMouseOverDragHandle(System.Windows.Point mousePoint, System.Windows.Point handlePoint, int handleRadius)
        {
            // Compares squared distances to avoid a square root, and the test is strict. With
            // radius 5, an offset of (3, 4) gives 25, which is not below 25, so it is a miss.
            return (Math.Pow(mousePoint.X - handlePoint.X, 2) + Math.Pow(mousePoint.Y - handlePoint.Y, 2)) < Math.Pow(handleRadius, 2);
        }

        /// <summary>
        /// Hover path that only updates the sub-region highlight. It performs no lock or license
        /// checks and creates no handler.
        /// </summary>
        public static void CheckForLayerSubRegion(
            IDragLayer dragLayer,
            DrawingLayer drawingLayer,
            Point point,
            ViewportTransform viewportTransform)
        {

            HitTestResults hitResults = DragHandler.HitTestLayer(dragLayer, point, viewportTransform);
            drawingLayer.HighlightSubregion = hitResults.OverLayerSubRegion;
        }

        /// <summary>
        /// Decides the gesture in a fixed order: lock check, hit test and highlight, license, then
        /// the edge branch (resize on a handle, otherwise move). After that it tries an interior
        /// move unless zoomed within, then a lollipop rotation. It returns null when nothing
        /// applies.
        /// </summary>
        public static DragHandler GetDragHandlerAtPoint(IDragLayer dragLayer, DrawingLayer drawingLayer, Point point, ViewportTransform viewportTransform, PerseusProject perseusProject)
        {
            ILayerLockService service = MapsServices.GetService<ILayerLockService>();
            // A locked layer returns before hit testing, so its sub-region highlight is not
            // updated either.
            if (service[dragLayer.Guid].IsLocked)
            {
                return null;
            }
            HitTestResults hitResults = DragHandler.HitTestLayer(dragLayer, point, viewportTransform);

            drawingLayer.HighlightSubregion = hitResults.OverLayerSubRegion;

            ILicenseService licenseService = MapsServices.GetService<ILicenseService>();

            // Annotation and measurement layers can be dragged without the UI edit license. Every
            // other layer type needs it. The highlight above is already set before this check.
            if (!(dragLayer is AnnotationLayer || dragLayer is MeasurementLayer) && !licenseService.GetLicense(LicenseOptionName.UiEdit).IsActivated)
            {
                return null;
            }

            // Being near an edge without being on a handle, or on a handle of a layer that cannot
            // resize, falls through to a move. If the layer cannot move either, control continues
            // to the interior test below.
            if (hitResults.Edge != EdgeMode.None)
            {
                if (hitResults.DragHandleHit && dragLayer.CanResize)
                {
                    // The handle click is stored in unrotated layer metres, the same frame Drag
                    // uses for each pointer position, so their difference is a layer-aligned
                    // displacement.
                    PointLength handleClickPoint = viewportTransform.ViewToLayerNoRotation(dragLayer, new PointF((float)hitResults.RotatedPoint.X, (float)hitResults.RotatedPoint.Y));
                    PointD handleClickPoint_m = new PointD(handleClickPoint.X.GetValue(LinearUnit.Meters), handleClickPoint.Y.GetValue(LinearUnit.Meters));
                    return new DragHandler(dragLayer, drawingLayer, DragMode.Resize, hitResults.Edge, point, handleClickPoint_m, perseusProject)
                    {
                        Cursor = DetermineResizeCursor(hitResults.Edge, viewportTransform.StageR + viewportTransform.GetViewerRotation() - dragLayer.StagePosition.GetRotation() - dragLayer.LayerRotation),
                    };
                }
                if (dragLayer.CanMove)
                {
                    var unrotatedPoint = viewportTransform.RotatePointToLayerNoViewerRotation(dragLayer, point);//unroatet point to measure move correctly
                    PointD ptInStage = viewportTransform.ViewToStage(unrotatedPoint);
                    DragHandler dragHandler = new DragHandler(dragLayer, drawingLayer, DragMode.Move, EdgeMode.None, point, ptInStage, perseusProject);
                    // A measurement layer is draggable only when the click is near one of its
                    // points, tried first, or on one of its segments. Either test also sets
                    // MeasureMode. Otherwise no handler is returned.
                    if (dragLayer is MeasurementLayer)
                    {
                        bool MeasurementPointSelected = false;
                        if (!(MeasurementPointSelected = dragHandler.HitMeasurePoint(viewportTransform)))
                        {
                            MeasurementPointSelected = dragHandler.HitMeasureLine(viewportTransform);
                        }
                        if (!MeasurementPointSelected)
                            return null;
                    }
                    return dragHandler;
                }
            }
            // Interior clicks move the layer, except when the view is zoomed inside it, so the
            // pointer can be used for the view instead.
            if (hitResults.InsideLayer && !hitResults.ZoomedWithinLayer && dragLayer.CanMove) // move the layer unless the view is zoomed within it
            {
                var unrotatedPoint = viewportTransform.RotatePointToLayerNoViewerRotation(dragLayer, point);//unroatet point to measure move correctly
                PointD ptInStage = viewportTransform.ViewToStage(unrotatedPoint);
                return new DragHandler(dragLayer, drawingLayer, DragMode.Move, EdgeMode.None, point, ptInStage, perseusProject);
            }
            // Rotate handlers get a stage point as InitialDragPoint, but the rotation itself is
            // driven by layerCenter and lastDraggedPoint set in DragStart.
            if (hitResults.HitedLollipop)
            {
                // the lollipop was hit, rotate the layer if it is rotatable on UI
                if (dragLayer is IRotatableLayer && ((IRotatableLayer)dragLayer).CanRotate)
                {
                    var unrotatedPoint = viewportTransform.RotatePointToLayerNoViewerRotation(dragLayer, point);//unroatet point to measure Rotation correctly
                    PointD ptInStage = viewportTransform.ViewToStage(unrotatedPoint);
                    return new DragHandler(dragLayer, drawingLayer, DragMode.Rotate, EdgeMode.None, point, ptInStage, perseusProject)
                    {
                        Cursor = drawingLayer.GetRotateCursor(),
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Alignment-layer variant. It has no lock check and no highlight, and exempts only
        /// annotation layers from the license. Any edge or interior hit becomes a plain move with
        /// EdgeMode.None and no project.
        /// </summary>
        public static DragHandler GetDragHandlerAtPoint(IDragLayer dragLayer, DraggingAlignmentLayer draggingLayer, Point point, ViewportTransform viewportTransform)
        {
            ILicenseService licenseService = MapsServices.GetService<ILicenseService>();
            if (!(dragLayer is AnnotationLayer) && !licenseService.GetLicense(LicenseOptionName.UiEdit).IsActivated)
            {
                return null;
            }
            HitTestResults hitResults = DragHandler.HitTestLayer(dragLayer, point, viewportTransform);
            if (hitResults.Edge != EdgeMode.None || hitResults.InsideLayer)
            {
                // The stage point is computed with the same unrotation TryMove applies, so the
                // start point and later points use one frame.
                PointD ptInStage = viewportTransform.ViewToStage(viewportTransform.RotatePointToLayerNoViewerRotation(dragLayer, point));//caluate PtInStage exactly , otherwie we will get different result when -- longpresstranslation
                return new DragHandler(dragLayer, draggingLayer, DragMode.Move, EdgeMode.None, point, ptInStage, null)
                {
                    Cursor = draggingLayer.GetDragCursor(),
                };
            }

            return null;
        }

        /// <summary>
        /// Raised after each resize preview update of ResizeLayer, so the viewer can redraw the
        /// working copy.
        /// </summary>
        public event EventHandler RepaintNeeded;

        /// <summary>
        /// Subscribers resize the TileLayer copy to fit TotalFieldSize and report through Success
        /// whether they did.
        /// </summary>
        public event EventHandler<ResizeTileLayerEventArgs> ResizeTileLayer;

        /// <summary>
        /// With no subscriber this returns false, and the tile resize preview leaves ResizeLayer
        /// unchanged.
        /// </summary>
        private bool OnResizeTileLayer(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
        {
            var handler = ResizeTileLayer;
            if (handler != null)
            {
                var args = new ResizeTileLayerEventArgs(tileLayer, totalFieldSize, left, up);
                handler(this, args);
                return args.Success;
            }
            return false;
        }

        /// <summary>
        /// Carries the requested tile-grid size and whether the dragged side includes the left and
        /// top edges. Success starts false and is the only settable property.
        /// </summary>
        public class ResizeTileLayerEventArgs : EventArgs
        {
            public ResizeTileLayerEventArgs(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
            {
                TileLayer = tileLayer;
                TotalFieldSize = totalFieldSize;
                Left = left;
                Up = up;
                Success = false;
            }

            public TileLayer TileLayer { get; private set; }
            
            public SizeLength TotalFieldSize { get; private set; }

            public bool Left { get; private set; }

            public bool Up { get; private set; }

            public bool Success { get; set; }
        }

        /// <summary>
        /// Records the rotation pivot and starting pointer and angle. For Resize it switches
        /// selection to Moving and builds the ResizeLayer copy. It then captures the start
        /// position, raises DragStarted and runs one Drag at the start point, which is zero
        /// movement when that point equals PreviousDragPoint.
        /// </summary>
        public void DragStart(Point targetPosition, ViewportTransform viewportTransform)
        {
            var dragLayerFov = DragLayer.GetVisibleBounds();
            System.Windows.Point[] layerViewCorners = viewportTransform.LayerToView(DragLayer, dragLayerFov);
            // Pivot for Rotate mode: the midpoint of corners 0 and 2 of the layer's projected
            // bounds, in view pixels.
            layerCenter = new System.Windows.Point((layerViewCorners[0].X + layerViewCorners[2].X) / 2, (layerViewCorners[0].Y + layerViewCorners[2].Y) / 2);
            lastDraggedPoint = new System.Windows.Point(targetPosition.X, targetPosition.Y);
            lastDraggedAngle = DragLayer.LayerRotation.RawValue;

            if (Mode == DragMode.Resize)
            {
                selectionModeToggle.SelectionMode = Maps.Plugins.Interfaces.Services.SelectionMode.Moving;

                var tileLayer = DragLayer as TileLayer;
                if (tileLayer != null)
                {
                    // A TileLayer copy is rebuilt field by field with the same grid, geometry and
                    // overlaps, and then receives the transform history. Other layer types use
                    // their own Copy.
                    var resizeLayer = new TileLayer(tileLayer.Columns, tileLayer.Rows)
                    {
                        Origin = tileLayer.Origin,
                        TileHfw = tileLayer.TileHfw,
                        ScanResolution = tileLayer.ScanResolution,
                        LayerRotation = tileLayer.LayerRotation,
                        OverlapHorizontal = tileLayer.OverlapHorizontal,
                        OverlapVertical = tileLayer.OverlapVertical
                    };
                    tileLayer.TransformHistory.CopyTo(resizeLayer.TransformHistory);

                    ResizeLayer = resizeLayer;
                }
                else
                {
                    ResizeLayer = DragLayer.Copy();
                }
            }

            startDragPosition = DragLayer.StagePosition;
            // R is filled from LayerRotation so DragFinish can report the rotation change along
            // with X and Y.
            startDragPosition.R = DragLayer.LayerRotation.ToQuantity();

            //to check wether layer rotated
            if (ResizeLayer != null && ResizeLayer.LayerRotation != null)
                lastDraggedAngle = ResizeLayer.LayerRotation.RawValue;

            DragLayer.DragStarted?.Invoke(DragLayer, EventArgs.Empty);

            // Seeds the first update, such as an initial resize preview, before any real pointer
            // movement.
            Drag(targetPosition, viewportTransform);
        }

        /// <summary>
        /// Applies the final pointer position. For Resize it commits the working copy to the real
        /// layer once. It then reports the overall X, Y and rotation change through DragFinished.
        /// </summary>
        public void DragFinish(Point targetPosition, ViewportTransform viewportTransform)
        {
            Drag(targetPosition, viewportTransform);
            if (Mode == DragMode.Resize)
            {
                // The working copy's stage offset from the real layer, reduced to float for GDI+.
                System.Drawing.PointF delta = new System.Drawing.PointF((float)(((Quantity)ResizeLayer.StagePosition.X).Value - ((Quantity)DragLayer.StagePosition.X).Value),
                                                      (float)(((Quantity)ResizeLayer.StagePosition.Y).Value - ((Quantity)DragLayer.StagePosition.Y).Value));


                // TransformVectors applies only the rotation part of the matrix. An offset of (1,
                // 0) with a 90-degree layer rotation becomes (0, 1).
                System.Drawing.Drawing2D.Matrix myMatrix = new System.Drawing.Drawing2D.Matrix();
                myMatrix.Rotate((float)DragLayer.LayerRotation.GetValue(AngleUnit.Degrees));
                System.Drawing.PointF[] transformVectors = new[] { delta };
                myMatrix.TransformVectors(transformVectors);

                // The copy's position becomes the real position plus the rotated offset before it
                // is handed to Resize.
                Position positionToUse = ResizeLayer.StagePosition.Copy();
                positionToUse.X = DragLayer.StagePosition.X + new Rendario.Common.Quantities.Length(transformVectors[0].X);
                positionToUse.Y = DragLayer.StagePosition.Y + new Rendario.Common.Quantities.Length(transformVectors[0].Y);
                ResizeLayer.StagePosition = positionToUse;
                
                // this will process resize of the layer only once
                DragLayer.Resize(ResizeLayer, (Edge & EdgeMode.Left) == EdgeMode.Left, (Edge & EdgeMode.Top) == EdgeMode.Top, false, PerseusProject);
            }
            var finalPosition = DragLayer.StagePosition;
            finalPosition.R = DragLayer.LayerRotation.ToQuantity();
            // The drag is reported only when the start position has X, Y and R.
            if (startDragPosition.X != null && startDragPosition.Y != null && startDragPosition.R != null)
            {
                var dx = (finalPosition.X ?? new Rendario.Common.Quantities.Length(0)) - startDragPosition.X;
                var dy = (finalPosition.Y ?? new Rendario.Common.Quantities.Length(0)) - startDragPosition.Y;
                var dw = (finalPosition.R ?? new Rendario.Common.Quantities.Angle(0)) - startDragPosition.R;
                DragLayer.DragFinished?.Invoke(DragLayer, new LayerDraggedEventArgs(
                    dx.ToPluginType(),
                    dy.ToPluginType(),
                    dw.ToPluginType(), Length.Empty.ToPluginType(), Length.Empty.ToPluginType()));
            }
        }

        /// <summary>
        /// View-pixel pivot, previous pointer and accumulated angle in degrees, all used only by
        /// Rotate mode.
        /// </summary>
        private System.Windows.Point layerCenter;
        private System.Windows.Point? lastDraggedPoint = null;
        private double lastDraggedAngle;
        /// <summary>
        /// Processes one pointer position according to Mode. Move applies the increment since the
        /// previous point. Rotate derives an absolute target angle. Resize recomputes the preview
        /// from the fixed InitialDragPoint, so each call describes the whole gesture so far.
        /// </summary>
        public void Drag(Point targetPosition, ViewportTransform viewportTransform)
        {
            var l = viewportTransform.RotatePointToLayer(DragLayer, targetPosition); // rotated point at layer with entire viewer rotation
            // Pointer position in unrotated layer coordinates, the same frame as InitialDragPoint
            // for resize handlers.
            PointLength ptInTarget = viewportTransform.ViewToLayerNoRotation(DragLayer, l); // translated given point at layer fixed without any rotation calculations
            PointD ptInTarget_m = new PointD(ptInTarget.X.GetValue(LinearUnit.Meters), ptInTarget.Y.GetValue(LinearUnit.Meters));

            switch (Mode)
            {
                case DragMode.Move:
                    {
                        // TryMove measures from PreviousDragPoint, so updating it afterwards keeps
                        // each step incremental.
                        TryMove(targetPosition, viewportTransform);
                        PreviousDragPoint = targetPosition;
                        break;
                    }
                case DragMode.Rotate:
                    if (DragLayer is IRotatableLayer rotatableLayer && rotatableLayer.CanRotate)
                    {
                        if (lastDraggedPoint != null)
                        {
                            System.Windows.Point targetPoint = new System.Windows.Point(targetPosition.X, targetPosition.Y);
                            // Screen Y grows downward. The angle is taken from the pivot to each
                            // point, and their difference is how far the pointer swept around the
                            // pivot.
                            double dy2 = targetPoint.Y - layerCenter.Y;
                            double dx2 = targetPoint.X - layerCenter.X;
                            double theta2 = 180 * Math.Atan2(dy2, dx2) / Math.PI;

                            double dy1 = lastDraggedPoint.Value.Y - layerCenter.Y;
                            double dx1 = lastDraggedPoint.Value.X - layerCenter.X;
                            double theta1 = 180 * Math.Atan2(dy1, dx1) / Math.PI;

                            // Rounded to 0.1 degrees and subtracted from the running angle. For a
                            // pivot at (0, 0), pointer moving from (10, 0) to (0, 10) and running
                            // angle 0, the delta is 90 and the new angle is -90. The % keeps it
                            // between -360 and 360.
                            var delta = Math.Round(theta2 - theta1, 1);
                            var currentDraggedAngle = (lastDraggedAngle - delta) % 360;
                            lastDraggedAngle = currentDraggedAngle;
                            lastDraggedPoint = targetPoint;
                            // A missing setting reads as null, which Convert.ToInt32 turns into 0,
                            // and then no snapping happens. A non-numeric value makes
                            // Convert.ToInt32 throw.
                            int angle = Convert.ToInt32(ConfigurationManager.AppSettings["DraggedRotateSnapAngle"]);
                            // Snapping affects only the angle sent this call. lastDraggedAngle
                            // keeps the unsnapped value, so dragging further leaves the snap zone.
                            if (Math.Abs(lastDraggedAngle) < angle)
                            {
                                currentDraggedAngle = 0;
                            }
                            // Sends the difference between the target angle and the current
                            // rotation, so after applying it the layer sits at the target angle.
                            TryDrag(Length.Empty, Length.Empty, Angle.FromDegrees(currentDraggedAngle) - DragLayer.LayerRotation.ToBaseType(), Length.Empty, Length.Empty);
                        }
                        break;
                    }
                    break;

                case DragMode.Resize:
                    {
                        // Displacement from the original handle click. Right and Top add it to the
                        // size, while Left and Bottom subtract it, because moving those edges
                        // outward means negative X or Y. Dragging the left handle by -20 on a
                        // width of 100 gives 120.
                        PointD d_m = ptInTarget_m - InitialDragPoint;
                        SizeLength newSize = new SizeLength(DragLayer.TotalHfw, DragLayer.TotalVfw);
                        SizeLength dSize = new SizeLength(DragLayer.TotalHfw, DragLayer.TotalVfw);
                        if ((Edge & EdgeMode.Right) == EdgeMode.Right)
                        {
                            dSize.Width = DragLayer.TotalHfw + new Rendario.Types.Length(d_m.X, LinearUnit.Meters);
                        }
                        else if ((Edge & EdgeMode.Left) == EdgeMode.Left)
                        {
                            dSize.Width = DragLayer.TotalHfw - new Rendario.Types.Length(d_m.X, LinearUnit.Meters);
                        }

                        if ((Edge & EdgeMode.Top) == EdgeMode.Top)
                        {
                            dSize.Height = DragLayer.TotalVfw + new Rendario.Types.Length(d_m.Y, LinearUnit.Meters);
                        }
                        else if ((Edge & EdgeMode.Bottom) == EdgeMode.Bottom)
                        {
                            dSize.Height = DragLayer.TotalVfw - new Rendario.Types.Length(d_m.Y, LinearUnit.Meters);
                        }
                        // Dragging past the opposite edge gives a negative size. It is mirrored to
                        // a positive value.
                        if (dSize.Height < 0)
                            dSize.Height = -dSize.Height;
                        if (dSize.Width < 0)
                            dSize.Width = -dSize.Width;
                        // After a subscriber resizes the tile grid, the centre shifts by half the
                        // actual size change toward the dragged side so the opposite edge stays
                        // put. Growing from 100 to 130 via the right edge moves X by +15.
                        // ResizeLayer's own total is used because the grid may not match dSize
                        // exactly.
                        if (ResizeLayer is TileLayer)
                        {
                            if (OnResizeTileLayer((TileLayer)ResizeLayer, dSize, (Edge & EdgeMode.Left) == EdgeMode.Left, (Edge & EdgeMode.Top) == EdgeMode.Top))
                            {
                                var position = ResizeLayer.StagePosition;
                                if ((Edge & EdgeMode.Right) == EdgeMode.Right)
                                {
                                    position.X = DragLayer.StagePosition.X + ((ResizeLayer.TotalHfw - newSize.Width) / 2).ToQuantity();
                                }
                                else if ((Edge & EdgeMode.Left) == EdgeMode.Left)
                                {
                                    position.X = DragLayer.StagePosition.X - ((ResizeLayer.TotalHfw - newSize.Width) / 2).ToQuantity();
                                }
                                if ((Edge & EdgeMode.Top) == EdgeMode.Top)
                                {
                                    position.Y = DragLayer.StagePosition.Y + ((ResizeLayer.TotalVfw - newSize.Height) / 2).ToQuantity();
                                }
                                else if ((Edge & EdgeMode.Bottom) == EdgeMode.Bottom)
                                {
                                    position.Y = DragLayer.StagePosition.Y - ((ResizeLayer.TotalVfw - newSize.Height) / 2).ToQuantity();
                                }

                                ResizeLayer.StagePosition = position;
                                RepaintNeeded?.Invoke(this, EventArgs.Empty);
                            }
                        }
                        else if (ResizeLayer is AnnotationLayer)
                        {
                            // Same half-size shift as for tiles, but based on the requested size
                            // dSize.
                            var fieldPosition = ResizeLayer.StagePosition;

                            if ((Edge & EdgeMode.Right) == EdgeMode.Right)
                            {
                                fieldPosition.X = DragLayer.StagePosition.X + ((dSize.Width - newSize.Width) / 2).ToQuantity();
                            }
                            else if ((Edge & EdgeMode.Left) == EdgeMode.Left)
                            {
                                fieldPosition.X = DragLayer.StagePosition.X - ((dSize.Width - newSize.Width) / 2).ToQuantity();
                            }
                            if ((Edge & EdgeMode.Top) == EdgeMode.Top)
                            {
                                fieldPosition.Y = DragLayer.StagePosition.Y + ((dSize.Height - newSize.Height) / 2).ToQuantity();
                            }
                            else if ((Edge & EdgeMode.Bottom) == EdgeMode.Bottom)
                            {
                                fieldPosition.Y = DragLayer.StagePosition.Y - ((dSize.Height - newSize.Height) / 2).ToQuantity();
                            }

                            Rendario.Common.Quantities.Length deltaX = fieldPosition.X - DragLayer.StagePosition.X;
                            Rendario.Common.Quantities.Length deltaY = fieldPosition.Y - DragLayer.StagePosition.Y;

                            // The stage offset is rotated for the annotation's rotation before
                            // going through TryDrag. TryDrag's Resize branch rotates it back with
                            // RotateAgainstScanRotation when positioning the copy.
                            PointLength startOffset = StagePositioning.RotateForScanRotation(PointLength.Empty, ((AnnotationLayer)ResizeLayer).LayerRotation, new PointLength(deltaX.ToFeiType(), deltaY.ToFeiType()));

                            // Width and height deltas are relative to the real layer's size, and
                            // TryDrag adds them to that size. Repeated calls therefore replace the
                            // preview rather than accumulate.
                            TryDrag(startOffset.X.ToBaseType(), startOffset.Y.ToBaseType(), Angle.Empty, (dSize.Width - DragLayer.TotalHfw).ToBaseType(), (dSize.Height - DragLayer.TotalVfw).ToBaseType());
                            RepaintNeeded?.Invoke(this, EventArgs.Empty);
                        }
                        else
                        {
                            // Only tile and annotation layers have a resize preview. Any other
                            // copy type in Resize mode throws here.
                            throw new InvalidOperationException();
                        }
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Converts the pointer step since PreviousDragPoint into a stage delta, with both points
        /// unrotated relative to the layer. The delta then passes through preview and dragging
        /// handlers. The result moves the layer, optionally its measurement points, and the other
        /// selected movable layers.
        /// </summary>
        public void TryMove(Point targetPosition, ViewportTransform viewportTransform)
        {
            var unrotatedTargetPos = viewportTransform.RotatePointToLayerNoViewerRotation(DragLayer, targetPosition);//target point is unrotate due to issue in move with measurement layer
            PointD ptInMove_m = viewportTransform.ViewToStage(unrotatedTargetPos);

            var unrotatedInitialPos = viewportTransform.RotatePointToLayerNoViewerRotation(DragLayer, PreviousDragPoint);//target point is unrotate due to issue in move with measurement layer
            PointD ptInInitialTarget_m = viewportTransform.ViewToStage(unrotatedInitialPos);

            PointD moveDelta = ptInMove_m - ptInInitialTarget_m;
            Length xDelta = Length.FromMeters(moveDelta.X);
            Length yDelta = Length.FromMeters(moveDelta.Y);

            // A pointer move proposes only translation. Rotation, width and height start empty and
            // can be set only by handlers.
            Angle rDelta = Angle.Empty;
            Length wDelta = Length.Empty;
            Length hDelta = Length.Empty;

            var val = new PreviewLayerDraggingEventArgs(xDelta.ToPluginType(), yDelta.ToPluginType(), rDelta.ToPluginType(), wDelta.ToPluginType(), hDelta.ToPluginType());
            // preview phase - the intent is to notify everyone what the dragging's delta is going to be.
            var prevEvent = DragLayer.PreviewDragging;
            var allowNormalProcessing = true;
            if (prevEvent != null)
            {
                // If a handler changes the event args, we need to rerun the preview process and pass
                // the new changes around to the handlers again. The logic for now allows for 10
                // reruns if the a handler changes the event args.
                var attempts = 10;
                bool notDone;
                // Each pass calls every handler on a snapshot of the invocation list. Any handler
                // that sets Changed forces another pass so all handlers see the new values. If a
                // handler keeps changing the args, the tenth pass still leaves notDone true, the
                // loop stops and the move is dropped.
                do
                {
                    notDone = false;
                    foreach (var eh in prevEvent.GetInvocationList().ToList())
                    {
                        ((EventHandler<PreviewLayerDraggingEventArgs>)eh)(DragLayer, val);

                        if (val.Changed)
                        {
                            val.Changed = false;
                            notDone = true;
                        }
                    }
                    // reduce the number of attempts.
                    attempts--;
                } while (notDone && attempts > 0);

                // if the solution didn't converge by now, cancel the operation.
                if (notDone)
                {
                    allowNormalProcessing = false;
                }
            }

            // normal processing. Note that normal processing only takes place if the handler didn't
            // decide to hold on to changes not yet been finalized.
            if (allowNormalProcessing)
            {
                // Dragging handlers receive the settled values and can still alter them or set
                // Handled to skip the built-in move.
                var eventArgs = new LayerDraggingEventArgs(val.XDelta, val.YDelta, val.RDelta, val.WDelta, val.HDelta);

                // While we're dragging. Raise the event, so we get the final results of the event
                DragLayer.Dragging?.Invoke(DragLayer, eventArgs);
                PointLength delta = new PointLength(eventArgs.XDelta.ToFeiType(), eventArgs.YDelta.ToFeiType());

                // If the event has been handled, perform no action
                if (!eventArgs.Handled)
                {

                    if (DragLayer.CanMove)
                    {
                        // A zero delta in both axes skips the move and the selection follow-up.
                        if (eventArgs.XDelta.ToBaseType() != Length.Empty || eventArgs.YDelta.ToBaseType() != Length.Empty)
                        {
                            MoveLayer(DragLayer, delta, MeasureMode);

                            // While a single measurement point is dragged, other selected layers
                            // stay still. They follow only for whole-layer or whole-line moves.
                            if (MeasureMode == DragMeasureMode.None || MeasureMode == DragMeasureMode.Line)
                            {
                                foreach (var layer in selectionService.SelectedLayers)
                                {
                                    var dLayer = layer as IDragLayer;
                                    if (dLayer != null)
                                    {
                                        if (dLayer.CanMove && dLayer != DragLayer)
                                        {
                                            // Each follower gets its own delta from the raw
                                            // pointer positions, unrotated for that follower.
                                            // Changes made by preview or Dragging handlers
                                            // therefore do not carry over to followers.
                                            var unrotatedtargetPoint = viewportTransform.RotatePointToLayerNoViewerRotation(layer as IDragLayer, targetPosition);//unroatet point to measure move correctly
                                            PointD targetPoint = viewportTransform.ViewToStage(unrotatedtargetPoint);

                                            var unRotatedPreviousPoint = viewportTransform.RotatePointToLayerNoViewerRotation(layer as IDragLayer, PreviousDragPoint);//unroatet point to measure move correctly
                                            PointD previousPoint = viewportTransform.ViewToStage(unRotatedPreviousPoint);

                                            PointD moveDelta1 = targetPoint - previousPoint;
                                            Length xDelta1 = Length.FromMeters(moveDelta1.X);
                                            Length yDelta1 = Length.FromMeters(moveDelta1.Y);
                                            PointLength delta1 = new PointLength(xDelta1.ToFeiType(), yDelta1.ToFeiType());
                                            // Line mode shifts every measurement point of a
                                            // measurement follower along with its position.
                                            MoveLayer(dLayer, delta1, DragMeasureMode.Line);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // What if the delta (rDelta) is zero, and only the xDelta and/or yDelta has been
                    // changed by a plugin? We will certainly still like to perform the rotation logic.
                    // If rDelta equals zero, we will ignore the angleToTargetRAtCenterOfField parameter
                    // and only use the delta versions of the angle parameters.
                    if (eventArgs.RDelta.ToBaseType() != Angle.Empty)
                    {
                        IRotatableLayer rotatableLayer = DragLayer as IRotatableLayer;
                        if (rotatableLayer != null)
                        {
                            RotateLayer(rotatableLayer, eventArgs);

                            // Other rotatable selected layers orbit the dragged layer's stage
                            // position by the same angle and then get the same rotation added.
                            // Unlike TryDrag, measurement layers here also receive the rotation
                            // increment.
                            if (selectionService.SelectedLayers.Count > 1)
                            {
                                var rotationTransform = new RotateTransform(eventArgs.RDelta.Degrees, DragLayer.StagePosition.X.Value, DragLayer.StagePosition.Y.Value);
                                foreach (var layer in selectionService.SelectedLayers)
                                {
                                    var rLayer = layer as IRotatableLayer;
                                    if (rLayer != null)
                                    {
                                        var dLayer = layer as IDragLayer;
                                        if (dLayer != null)
                                        {
                                            if (rLayer.CanRotate && rLayer != DragLayer)
                                            {
                                                MoveViaTransform(dLayer, rotationTransform, delta);
                                                rLayer.LayerRotation += eventArgs.RDelta.ToFeiType();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generic version of TryMove for explicit deltas, used by Rotate and annotation Resize,
        /// with the same 10-pass preview. In Resize mode the result updates only ResizeLayer.
        /// Otherwise it moves and rotates the layer and its followers, which get the same delta.
        /// </summary>
        public void TryDrag(Length dx, Length dy, Angle dr, Length dw, Length dh)
        {
            var val = new PreviewLayerDraggingEventArgs(dx.ToPluginType(), dy.ToPluginType(), dr.ToPluginType(), dw.ToPluginType(), dh.ToPluginType());
            // preview phase - the intent is to notify everyone what the dragging's delta is going to be.
            var prevEvent = DragLayer.PreviewDragging;
            var allowNormalProcessing = true;
            if (prevEvent != null)
            {
                // If a handler changes the event args, we need to rerun the preview process and pass
                // the new changes around to the handlers again. The logic for now allows for 10
                // reruns if the a handler changes the event args.
                var attempts = 10;
                bool notDone;
                do
                {
                    notDone = false;
                    foreach (var eh in prevEvent.GetInvocationList().ToList())
                    {
                        ((EventHandler<PreviewLayerDraggingEventArgs>)eh)(DragLayer, val);

                        if (val.Changed)
                        {
                            val.Changed = false;
                            notDone = true;
                        }
                    }
                    // reduce the number of attempts.
                    attempts--;
                } while (notDone && attempts > 0);

                // if the solution didn't converge by now, cancel the operation.
                if (notDone)
                {
                    allowNormalProcessing = false;
                }
            }

            // normal processing. Note that normal processing only takes place if the handler didn't
            // decide to hold on to changes not yet been finalized.
            if (allowNormalProcessing)
            {
                var eventArgs = new LayerDraggingEventArgs(val.XDelta, val.YDelta, val.RDelta, val.WDelta, val.HDelta);

                // While we're dragging. Raise the event, so we get the final results of the event
                DragLayer.Dragging?.Invoke(DragLayer, eventArgs);

                if (Mode == DragMode.Resize)
                {
                    if (ResizeLayer is AnnotationLayer)
                    {
                        // The copy's position is the real position plus the offset rotated back
                        // out of the annotation's rotation. Its size is the real size plus the
                        // width and height deltas.
                        Position positionToUse = DragLayer.StagePosition;
                        PointLength result = StagePositioning.RotateAgainstScanRotation(PointLength.Empty, ((AnnotationLayer)ResizeLayer).LayerRotation, new PointLength(eventArgs.XDelta.ToFeiType(), eventArgs.YDelta.ToFeiType()));
                        positionToUse.X = DragLayer.StagePosition.X + result.X.ToQuantity();
                        positionToUse.Y = DragLayer.StagePosition.Y + result.Y.ToQuantity();
                        ResizeLayer.StagePosition = positionToUse;
                        SizeLength resizeSize = ((AnnotationLayer)DragLayer).Size;
                        resizeSize = resizeSize + new SizeLength(eventArgs.WDelta.ToFeiType(), eventArgs.HDelta.ToFeiType());
                        ((AnnotationLayer)ResizeLayer).Size = resizeSize;
                    }
                }
                else
                {
                    // If the event has been handled, perform no action
                    if (!eventArgs.Handled)
                    {
                        // Based on the modifications made to the event handler, create a new PointLength which represents the translation
                        // that we need to apply to the layer.
                        PointLength delta = new PointLength(eventArgs.XDelta.ToFeiType(), eventArgs.YDelta.ToFeiType());

                        if (DragLayer.CanMove)
                        {
                            if (eventArgs.XDelta.ToBaseType() != Length.Empty || eventArgs.YDelta.ToBaseType() != Length.Empty)
                            {
                                MoveLayer(DragLayer, delta, MeasureMode);

                                if (MeasureMode == DragMeasureMode.None || MeasureMode == DragMeasureMode.Line)
                                {
                                    foreach (var layer in selectionService.SelectedLayers)
                                    {
                                        var dLayer = layer as IDragLayer;
                                        if (dLayer != null)
                                        {
                                            if (dLayer.CanMove && dLayer != DragLayer)
                                            {
                                                // Followers receive exactly the delta settled by the
                                                // handlers, in Line mode for measurement layers.
                                                MoveLayer(dLayer, delta, DragMeasureMode.Line);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (eventArgs.RDelta.ToBaseType() != Angle.Empty)
                        {
                            IRotatableLayer rotatableLayer = DragLayer as IRotatableLayer;
                            if (rotatableLayer != null)
                            {
                                RotateLayer(rotatableLayer, eventArgs);

                                if (selectionService.SelectedLayers.Count > 1)
                                {
                                    // The rotation centre is the dragged layer's stage position
                                    // after any translation above was applied.
                                    var rotationTransform = new RotateTransform(eventArgs.RDelta.Degrees, DragLayer.StagePosition.X.Value, DragLayer.StagePosition.Y.Value);
                                    foreach (var layer in selectionService.SelectedLayers)
                                    {
                                        var rLayer = layer as IRotatableLayer;
                                        if (rLayer != null)
                                        {
                                            var dLayer = layer as IDragLayer;
                                            if (dLayer != null)
                                            {
                                                if (rLayer.CanRotate && rLayer != DragLayer)
                                                {
                                                    MoveViaTransform(dLayer, rotationTransform, delta);
                                                    // Measurement followers are only repositioned
                                                    // through their points and position. Their
                                                    // LayerRotation is left unchanged.
                                                    if (!(layer is MeasurementLayer))
                                                        rLayer.LayerRotation += eventArgs.RDelta.ToFeiType();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the settled rotation delta, and only to layers that allow rotation.
        /// </summary>
        private void RotateLayer(IRotatableLayer rotatableLayer, LayerDraggingEventArgs dragArgs)
        {
            if (rotatableLayer.CanRotate)
            {
                rotatableLayer.LayerRotation += dragArgs.RDelta.ToFeiType();
            }
        }

        /// <summary>
        /// Rotates a layer's stage position about the transform's centre. A measurement layer first
        /// has its points transformed and is shifted by delta using this handler's MeasureMode.
        /// With a 90-degree rotation about (0, 0), a position of (1, 0) ends at (0, 1).
        /// </summary>
        private void MoveViaTransform(IDragLayer draggableLayer, Transform transform, PointLength delta)
        {
            var measurementLayer = draggableLayer as MeasurementLayer;
            if (measurementLayer != null)
            {
                measurementLayer.TransformMeasurementPoints(transform);
                MoveLayer(draggableLayer, delta, MeasureMode);
            }

            // convert the point from an feiPoint to a WPF point
            System.Windows.Point p = new System.Windows.Point(draggableLayer.StagePosition.X.Value, draggableLayer.StagePosition.Y.Value);
            System.Windows.Point q;
            // If the transform cannot map the point, the position is left as it was.
            if (transform.TryTransform(p, out q))
            {
                Position newpos = draggableLayer.StagePosition;
                newpos.X = new Rendario.Common.Quantities.Length(q.X);
                newpos.Y = new Rendario.Common.Quantities.Length(q.Y);
                draggableLayer.StagePosition = newpos;
            }
        }

        /// <summary>
        /// Adds the delta to the stage position and writes it back through the setter. For
        /// measurement layers it then shifts the points according to dragMeasureMode.
        /// </summary>
        private void MoveLayer(IDragLayer draggableLayer, PointLength delta, DragMeasureMode dragMeasureMode)
        {
            Position positionToUse = draggableLayer.StagePosition;

            // 'delta' is relative to the layer's natural geometry, which has to be made relative to stage.
            positionToUse.X = draggableLayer.StagePosition.X + delta.X.ToQuantity();
            positionToUse.Y = draggableLayer.StagePosition.Y + delta.Y.ToQuantity();
            draggableLayer.StagePosition = positionToUse;
            MeasurementLayer mLayer = draggableLayer as MeasurementLayer;
            if (mLayer != null)
                MeasureMoving(mLayer, delta, dragMeasureMode);

        }

        /// <summary>
        /// Looks for a measurement point within 7 view pixels of InitialDragPoint, converted to a
        /// stage length, using a square box with strict bounds. Only the first three points can
        /// match. A later match overwrites an earlier one, so the highest-index point in range sets
        /// MeasureMode.
        /// </summary>
        public bool HitMeasurePoint(ViewportTransform viewportTransform)
        {
            MeasurementLayer layer = DragLayer as MeasurementLayer;

            if (layer == null)
            {
                return false;
            }
            bool bHit = false;
            Rendario.Types.Length tolerancePt = viewportTransform.ViewToStage(7f);
            PointLength ptInTarget = new PointLength(InitialDragPoint.X, InitialDragPoint.Y, LinearUnit.Meters);
            for (int i = 0; i < layer.MeasurementPoints.Count; i++)
            {
                if (layer.MeasurementPoints[i].X < ptInTarget.X + tolerancePt &&
                    layer.MeasurementPoints[i].Y < ptInTarget.Y + tolerancePt &&
                    layer.MeasurementPoints[i].X > ptInTarget.X - tolerancePt &&
                    layer.MeasurementPoints[i].Y > ptInTarget.Y - tolerancePt)
                {
                    if (i == 0)
                    {
                        MeasureMode = DragMeasureMode.FirstPoint;
                        bHit = true;
                    }
                    else if (i == 1)
                    {
                        MeasureMode = DragMeasureMode.SecondPoint;
                        bHit = true;
                    }
                    else if (i == 2)
                    {
                        MeasureMode = DragMeasureMode.ThirdPoint;
                        bHit = true;
                    }
                }
            }
            return bHit;
        }

        /// <summary>
        /// Runs only while no point was hit (MeasureMode None). It tests segment 0–1, then segment
        /// 1–2 when a third point exists, with the same 7-pixel tolerance. It assumes the layer has
        /// at least two points.
        /// </summary>
        public bool HitMeasureLine(ViewportTransform viewportTransform)
        {
            MeasurementLayer layer = DragLayer as MeasurementLayer;

            if (layer == null)
            {
                return false;
            }
            bool bHit = false;
            if (MeasureMode != DragMeasureMode.None)
            {
                return bHit;
            }
            Rendario.Types.Length tolerancePt = viewportTransform.ViewToStage(7f);
            if (CheckCurrentLine(layer.MeasurementPoints[0], layer.MeasurementPoints[1], tolerancePt))
            {
                MeasureMode = DragMeasureMode.Line;
                bHit = true;
            }
            else if (layer.MeasurementPoints.Count > 2 && CheckCurrentLine(layer.MeasurementPoints[1], layer.MeasurementPoints[2], tolerancePt))
            {
                MeasureMode = DragMeasureMode.Line;
                bHit = true;
            }
            return bHit;
        }
        /// <summary>
        /// Moves s1 to the origin and rotates by minus the segment angle so the segment lies on the
        /// positive X axis from 0 to its length. The click counts when its rotated X is strictly
        /// inside that span and its rotated Y is within tolerance. For s1 (0, 0), s2 (0, 10) and a
        /// click at (0.5, 5), the rotated click is (5, -0.5), a hit for any tolerance above 0.5.
        /// </summary>
        private bool CheckCurrentLine(PointLength s1, PointLength s2, Rendario.Types.Length tolerance)
        {
            // Default-constructed point that serves as the rotated frame's origin and as the lower
            // X limit.
            PointLength mid1 = new PointLength();

            PointLength startP = s2 - s1;

            PointLength endP = startP - mid1;

            double theta = Math.Atan2(endP.Y.GetValue(LinearUnit.Meters), endP.X.GetValue(LinearUnit.Meters));

            double newx = startP.X.GetValue(LinearUnit.Meters) * Math.Cos(0 - theta) - startP.Y.GetValue(LinearUnit.Meters) * Math.Sin(0 - theta);

            double newy = startP.Y.GetValue(LinearUnit.Meters) * Math.Cos(0 - theta) + startP.X.GetValue(LinearUnit.Meters) * Math.Sin(0 - theta);

            PointLength NewEndpoint = new PointLength(newx, newy, LinearUnit.Meters);

            // The click is expressed relative to s1 before applying the same rotation as the
            // segment.
            PointLength MovingPointMeter = new PointLength(InitialDragPoint.X, InitialDragPoint.Y, LinearUnit.Meters) - s1;

            double newx2 = MovingPointMeter.X.GetValue(LinearUnit.Meters) * Math.Cos(0 - theta) - MovingPointMeter.Y.GetValue(LinearUnit.Meters) * Math.Sin(0 - theta);

            double newy2 = MovingPointMeter.Y.GetValue(LinearUnit.Meters) * Math.Cos(0 - theta) + MovingPointMeter.X.GetValue(LinearUnit.Meters) * Math.Sin(0 - theta);
            PointLength NewMomentpoint = new PointLength(newx2, newy2, LinearUnit.Meters);

            //check line equation
            if (mid1.X < NewMomentpoint.X && NewEndpoint.X > NewMomentpoint.X)
            {
                if (NewMomentpoint.Y < mid1.Y + tolerance && NewMomentpoint.Y > mid1.Y - tolerance)
                {
                    return true;
                }

            }
            return false;
        }
        /// <summary>
        /// Builds a new list, shifts the selected points and assigns it back, so the layer's setter
        /// always receives a fresh list. The single-point modes assume that index exists. Line
        /// shifts every point, however many there are.
        /// </summary>
        public void MeasureMoving(MeasurementLayer mLayer, PointLength deltaPoint, DragMeasureMode mode)
        {
            IList<PointLength> newMeasurementPoints = new List<PointLength>(mLayer.MeasurementPoints);
            switch (mode)
            {
                case DragMeasureMode.FirstPoint:
                    newMeasurementPoints[0] += deltaPoint;
                    break;
                case DragMeasureMode.SecondPoint:
                    newMeasurementPoints[1] += deltaPoint;
                    break;
                case DragMeasureMode.ThirdPoint:
                    newMeasurementPoints[2] += deltaPoint;
                    break;
                case DragMeasureMode.Line:
                    for (int i = 0; i < newMeasurementPoints.Count; i++)
                    {
                        newMeasurementPoints[i] += deltaPoint;
                    }
                    break;
                default:
                    break;
            }
            mLayer.MeasurementPoints = newMeasurementPoints;
        }

        /// <summary>
        /// None is never chosen by the factories. Drag ignores it through its default branch.
        /// </summary>
        public enum DragMode
        {
            None,
            Move,
            Resize,
            Rotate
        }

        /// <summary>
        /// Which part of a measurement layer the drag moves. It is set by the hit tests and read by
        /// MoveLayer and MeasureMoving.
        /// </summary>
        public enum DragMeasureMode
        {
            None,
            FirstPoint,
            SecondPoint,
            ThirdPoint,
            Line
        }
        #region CursorStuff

        /// <summary>
        /// SizeAll by default. The factories replace it with a resize, rotate or alignment drag
        /// cursor.
        /// </summary>
        public Cursor Cursor
        {
            get;
            private set;
        }

        /// <summary>
        /// Adds the edge's base direction to the on-screen angle: 0 for left/right, 90 for
        /// top/bottom, 45 for TopLeft/BottomRight and 135 for TopRight/BottomLeft. It then
        /// normalizes the result and picks the cursor whose 45-degree band contains it. For
        /// example, 30 plus 90 for Top gives 120, which lies in the 135 band, so SizeNESW. Any edge
        /// outside these eight throws.
        /// </summary>
        private static Cursor DetermineResizeCursor(EdgeMode edge, Rendario.Types.Angle angle)
        {
            var cursor = angle;
            switch (edge)
            {
                case EdgeMode.Right:
                case EdgeMode.Left:
                    break;
                case EdgeMode.Top:
                case EdgeMode.Bottom:
                    cursor = cursor + new Rendario.Types.Angle(90, AngleUnit.Degrees);
                    break;
                case EdgeMode.TopLeft:
                case EdgeMode.BottomRight:
                    cursor = cursor + new Rendario.Types.Angle(45, AngleUnit.Degrees);
                    break;
                case EdgeMode.TopRight:
                case EdgeMode.BottomLeft:
                    cursor = cursor + new Rendario.Types.Angle(135, AngleUnit.Degrees);
                    break;
                default:
                    throw new InvalidOperationException("Unknown EdgeMode with DragMode.Resize");
            }

            // Brings the angle into the range -22.5 to 360. For example, -100 becomes 260.
            while (cursor.GetValue(AngleUnit.Degrees) < -Tolerance)
            {
                cursor = cursor + new Rendario.Types.Angle(360, AngleUnit.Degrees);
            }

            while (cursor.GetValue(AngleUnit.Degrees) > 360)
            {
                cursor = cursor - new Rendario.Types.Angle(360, AngleUnit.Degrees);
            }

            // Opposite directions share a cursor, so angles from 157.5 upward are folded back by
            // 180. 260 becomes 80, which selects SizeNS.
            if (cursor.GetValue(AngleUnit.Degrees) >= 180 - Tolerance)
            {
                cursor = cursor - new Rendario.Types.Angle(180, AngleUnit.Degrees);
            }

            // The bands are inclusive at both ends, so at a boundary such as exactly 22.5 the
            // earlier check wins.
            if (IsNear(cursor, 0))
            {
                return Cursors.SizeWE;
            }

            if (IsNear(cursor, 45))
            {
                return Cursors.SizeNWSE;
            }

            if (IsNear(cursor, 90))
            {
                return Cursors.SizeNS;
            }

            if (IsNear(cursor, 135))
            {
                return Cursors.SizeNESW;
            }

            // Used when the folded angle falls in none of the four bands.
            return Cursors.SizeAll;
        }

        /// <summary>
        /// Inclusive test within ±22.5 degrees of the target direction.
        /// </summary>
        private static bool IsNear(Rendario.Types.Angle angle, double degrees)
        {
            var val = angle.GetValue(AngleUnit.Degrees);
            return val >= degrees - Tolerance && val <= degrees + Tolerance;
        }
        #endregion

    }

}
