/*
 * Renders the drawing layer's vector content with GDI+: annotation fonts, annotation drag handles,
 * size tests that decide how much of a layer to show, vector objects, and holder outlines with
 * fiducial markers. The size tests project a layer's visible bounds into view-space corner points
 * through viewportTransform and compare distances between them against MaxVisiblePixel.
 * DrawVectorGraphicsLayer draws a layer's objects in two passes. Objects without a Unit are drawn
 * in view pixels around the layer's projected position. Objects with a Unit are drawn after the
 * Graphics transform is switched to the layer transform, and the transform is restored afterwards.
 * DrawHolder uses the same save, switch and restore pattern before it draws fiducial markers in
 * view space.
 */
using BitMiracle.LibTiff.Classic;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Constants;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Project.VectorGraphics;
using Rendario.Applications.SAL;
using Rendario.Applications.Stitching;
using Rendario.Common.Quantities;
using static Rendario.Common.Quantities.Length;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Maps.Plugins.Interfaces.VectorGraphics;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.UI.Views.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Maps.UI.Views.ViewerControlComponents
{
    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        /// <summary>
        /// Builds the font from the layer's FontFormat, with GlobalAnnotationFont as the fallback.
        /// If the conversion throws, the error is logged with the layer's DisplayName (the reason T
        /// must also be an ILayer) and the global font is returned.
        /// </summary>
        private Font GetOrDefineFont<T>(T layer) where T : class, IFontFormatLayer, ILayer
        {
            // The fallback is assigned before the try, so the return after a caught exception
            // still has a font.
            var font = GlobalAnnotationFont;
            try
            {
                font = FontUtils.GetFontFrom(layer.FontFormat, GlobalAnnotationFont);
            }
            catch(Exception exception)
            {
                Log.Error($"Error occured while retrieving font format for {layer.DisplayName}.", exception);
            }
            return font;
        }

        /// <summary>
        /// Replaces the annotation's drag points with one fixed handle at its stage position
        /// converted to view pixels. The handle is registered on every call, but its circle is
        /// drawn only when the layer is more than 52 view pixels wide.
        /// </summary>
        private void TryDrawAnnotationCrosshairDrag(Graphics gfx, AnnotationLayer annotationLayer)
        {
            //draw annotation Drag points
            var dragPoint = this.viewportTransform.StageToView(annotationLayer.StagePosition);
            var viewPoint = new System.Windows.Point(dragPoint.X, dragPoint.Y);
            var viewPointsToDraw = new System.Collections.Generic.List<System.Windows.Point> { viewPoint };

            annotationLayer.DragPointRadius = DragHandleDiameter;
            // Clearing before Add keeps exactly one handle in the list, so repeated paints do not
            // pile up handles.
            annotationLayer.DragPoints.Clear();
            annotationLayer.DragPoints.Add(new DragHandlerPoint(viewPoint, EdgeMode.Fixed));

            //only draw the Drag Point Handles if the annotation is wide enough
            if (IsLayerWiderThanDragHandle(annotationLayer))
            {
                foreach (var point in viewPointsToDraw)
                {
                    const float Diameter = 15;
                    float height = Diameter;
                    float width = Diameter;

                    // Centres a 15 px circle on the point: a point at (100, 40) gives a bounding
                    // box from (92.5, 32.5) of size 15 x 15.
                    gfx.DrawEllipse(new Pen(DrawingLayer.selectedLayerOutlineColor), (float)point.X - Diameter / 2f, (float)point.Y - height / 2f, width, height);
                }
            }
        }

        /// <summary>
        /// Takes the layer's visible bounds as view-space corners and rotates them by the negative
        /// of the layer's angle in degrees. The width is the distance between the first two
        /// corners, compared against 52 pixels.
        /// </summary>
        private bool IsLayerWiderThanDragHandle(IVisibleLayer visibleLayer)
        {
            var fovBound = visibleLayer.GetVisibleBounds();

            var rotation = (float)this.viewportTransform.TransformForLayer(visibleLayer, true).GetAngle().GetValue(Rendario.Types.AngleUnit.Degrees);

            var pointArray = this.viewportTransform.LayerToView(visibleLayer, fovBound).ToArray();

            var rotator = new System.Windows.Media.Matrix();
            rotator.Rotate(-rotation); // rotates counter-clockwise by this angle
            // Matrix.Transform(Point[]) overwrites the array in place, so pointArray holds the
            // rotated corners from here on.
            rotator.Transform(pointArray);

            var topLeft = pointArray[0]; var topRight = pointArray[1];

            var layerWidth = DistanceBetween(topLeft, topRight);
            const int minimumLayerWidth = 52;
            // The comparison is strict, so a width of exactly 52 px counts as too narrow for a
            // handle.
            return layerWidth > minimumLayerWidth;
        }

        /// <summary>
        /// Returns the layer's visible bounds as view-pixel corner points. Callers index corners 0,
        /// 1 and 2, so they rely on LayerToView returning at least three corners in a consistent
        /// order.
        /// </summary>
        private System.Windows.Point[] GetLayerAreaPoints(IVisibleLayer layer)
        {
            var fovRectangle = layer.GetVisibleBounds();
            var points = this.viewportTransform.LayerToView(layer, fovRectangle);
            return points;
        }

        private bool IsLayerNonVisible(IVisibleLayer layer, double factor = 1)
        {
            var points = GetLayerAreaPoints(layer);

            // Corners 0 and 2 form the diagonal. The factor scales the threshold, so factor 2
            // requires a diagonal twice as long. A diagonal exactly at the threshold is not small.
            bool isSmall = DistanceBetween(points[0], points[2]) < MaxVisiblePixel * factor;

            return isSmall;
        }

        private void DrawDotLayer(Graphics gfx, Color layerColor, IVisibleLayer layer)
        {
            var points = GetLayerAreaPoints(layer);

            // The centre is the x midpoint of corners 0 and 1 and the y midpoint of corners 1 and
            // 2. Corners (10,10), (30,10) and (30,50) give (20,30).
            var point = new System.Windows.Point((points[1].X - points[0].X) / 2 + points[0].X, (points[2].Y - points[1].Y) / 2 + points[1].Y);

            // The 7 x 7 box starts 3 px up and left of the centre, so it spans from -3 to +4
            // around it. A centre at (20,30) gives a box from (17,27) to (24,37).
            var rect = new RectangleF(new PointF((float)point.X - 3, (float)point.Y - 3), new SizeF(7, 7));

            gfx.DrawEllipse(new Pen(layerColor), rect);
            gfx.FillEllipse(new SolidBrush(layerColor), rect);
            // TryDrawDotLayer reads this flag back as its result.
            layer.IsDotDrawn = true;
        }

        private bool CanDrawDotLayer(IVisibleLayer layer, bool isLayerTitleDrawn)
        {
            return false;
        }

        private bool TryDrawDotLayer(Graphics gfx, Color layerColor, IVisibleLayer layer, Func<IVisibleLayer, bool> tryDrawTitleLayer = null)
        {
            // The flag is reset first, so the return value reflects only this call.
            layer.IsDotDrawn = false;
            // The title callback runs before CanDrawDotLayer is evaluated, so any drawing it does
            // happens whatever the outcome. A null callback counts as no title drawn.
            if (CanDrawDotLayer(layer, tryDrawTitleLayer?.Invoke(layer) ?? false))
            {
                DrawDotLayer(gfx, layerColor, layer);
            }
            return layer.IsDotDrawn;
        }

        private bool IsDetailedLayerShapeVisible(VectorGraphicsLayer vectorGraphicsLayer, double factor = 1)
        {
            // With no MinVisibleLength, the test falls back to the whole visible bounds. That path
            // returns true when the diagonal equals the threshold, while the path below needs
            // strictly more.
            if (vectorGraphicsLayer.MinVisibleLength == null)
                return !IsLayerNonVisible(vectorGraphicsLayer, factor);
            var layerCenter = vectorGraphicsLayer.StagePosition.ToBaseType().ToPointLength();
            var layerDiameter = vectorGraphicsLayer.MinVisibleLength.Value.ToRendarioType();
            // Builds a square with sides of MinVisibleLength, centred on the layer's stage
            // position, and projects it into view pixels.
            var boundsPoints = this.viewportTransform.LayerToView(vectorGraphicsLayer, FovRectangleFactory.Create(layerCenter, new SizeLength(layerDiameter, layerDiameter)));
            // A square 10 px wide on screen has a diagonal of about 14.1 px. Against a 10 px
            // threshold it passes, so detail is shown.
            return DistanceBetween(boundsPoints[0], boundsPoints[2]) > MaxVisiblePixel * factor;
        }

        private bool DrawVectorGraphicsLayer(Graphics gfx, VectorGraphicsLayer vectorGraphicsLayer, Color layerColor, double finalOpacity, Rectangle client, Rectangle dirty)
        {
            // Factor 2 means detail needs twice the on-screen size that the plain visibility test
            // needs.
            var isDetailVisible = IsDetailedLayerShapeVisible(vectorGraphicsLayer, 2);

            // The non-scalable pass runs first, under the caller's current transform, because its
            // coordinates are already view pixels.
            var drawn = DrawNonScalableVectorObjects(gfx, vectorGraphicsLayer, layerColor, finalOpacity, isDetailVisible);

            // Set tranform to draw in image-space. Viewport transform expects and returns view-space.
            var savedTransform = gfx.Transform;
            // The saved transform is restored in finally, so later drawing in this paint is not
            // left in layer space if a scalable object throws.
            try
            {
                var transform = this.viewportTransform.TransformForLayer(vectorGraphicsLayer);
                gfx.Transform = transform.ToDrawing2dMatrix();

                // With |=, the result is true if either pass counted an object.
                drawn |= DrawScalableVectorObjects(gfx, vectorGraphicsLayer, layerColor, finalOpacity, isDetailVisible);
            }
            finally
            {
                gfx.Transform = savedTransform;
            }
            return drawn;
        }

        /// <summary>
        /// Draws objects that have no Unit in fixed pixel sizes, offset from the layer's stage
        /// position projected into view. Their on-screen size does not change with zoom.
        /// </summary>
        private bool DrawNonScalableVectorObjects(Graphics gfx, VectorGraphicsLayer vectorGraphicsLayer, Color layerColor, double finalOpacity, bool isDetailVisible)
        {
            var drawn = false;
            var loc = this.viewportTransform.LayerToView(vectorGraphicsLayer, vectorGraphicsLayer.StagePosition.ToBaseType().ToPointLength());
            foreach (var vectorGraphicsObject in vectorGraphicsLayer.VectorGraphics)
            {
                // Objects with a Unit belong to DrawScalableVectorObjects.
                if (vectorGraphicsObject.Unit != null)
                    continue;
                // UnscalableOnly objects are hidden once the detailed shape is visible, so they
                // appear only when the layer is small on screen.
                if (isDetailVisible && vectorGraphicsObject.AllowedViewType == AllowedViewType.UnscalableOnly)
                    continue;

                // The alpha is finalOpacity times 255, truncated: 0.5 gives 127. Color.FromArgb
                // throws ArgumentException for alpha outside 0 to 255, so finalOpacity must stay
                // between 0 and 1.
                var pen = new Pen(Color.FromArgb((int)(finalOpacity * 255), vectorGraphicsObject.OutlineColor ?? layerColor), 2);
                switch (vectorGraphicsObject)
                {
                    case PolyLineObject polyLine:
                        // Point coordinates are pixel offsets added to the projected layer
                        // position.
                        var points1 = polyLine.Points.Select(point => new System.Windows.Point(point.X + loc.X, point.Y + loc.Y)).ToArray();
                        gfx.DrawLines(pen, points1.ToPointFArray());
                        break;

                    case PolygonObject polygon:
                        // The fill alpha multiplies both opacities: 0.5 times a FillOpacity of 0.4
                        // times 255 gives 51.
                        var polygonBrush = new SolidBrush(Color.FromArgb((int)(finalOpacity * polygon.FillOpacity * 255), vectorGraphicsObject.OutlineColor ?? layerColor));
                        var points2 = polygon.Points.Select(point => new System.Windows.Point(point.X + loc.X, point.Y + loc.Y)).ToArray();
                        gfx.FillPolygon(polygonBrush, points2.ToPointFArray());
                        gfx.DrawPolygon(pen, points2.ToPointFArray());
                        break;

                    case CurveObject curve:
                        var points3 = curve.Points.Select(point => new System.Windows.Point(point.X + loc.X, point.Y + loc.Y)).ToArray();
                        gfx.DrawCurve(pen, points3.ToPointFArray(), curve.Tension);
                        break;

                    case RectangleObject rectangle:
                        var rectangleBrush = new SolidBrush(Color.FromArgb((int)(finalOpacity * rectangle.FillOpacity * 255), vectorGraphicsObject.OutlineColor ?? layerColor));
                        // Location is the centre of the shape. A 10 x 6 rectangle at (0,0) with
                        // loc (100,50) is drawn from (95,47).
                        gfx.FillRectangle(rectangleBrush, (float)(rectangle.Location.X + loc.X - rectangle.Width / 2), (float)(rectangle.Location.Y + loc.Y - rectangle.Height / 2), (float)rectangle.Width, (float)rectangle.Height);
                        gfx.DrawRectangle(pen, (float)(rectangle.Location.X + loc.X - rectangle.Width / 2), (float)(rectangle.Location.Y + loc.Y - rectangle.Height / 2), (float)rectangle.Width, (float)rectangle.Height);
                        break;

                    case CrossHairObject crossHairObject:
                        var locationPoint = new PointF((float)(crossHairObject.Location.X + loc.X - crossHairObject.Width / 2), (float)(crossHairObject.Location.Y + loc.Y - crossHairObject.Height / 2));
                        var rectangleForHair = new RectangleF(locationPoint.X, locationPoint.Y, (float)crossHairObject.Width, (float)crossHairObject.Height);
                        // A diagonal crosshair draws an X between the box corners. Otherwise the
                        // lines form a plus through the box centre.
                        if (crossHairObject.IsDiagonal)
                        {
                            gfx.DrawLine(pen, rectangleForHair.Left, rectangleForHair.Top, rectangleForHair.Right, rectangleForHair.Bottom);
                            gfx.DrawLine(pen, rectangleForHair.Left, rectangleForHair.Bottom, rectangleForHair.Right, rectangleForHair.Top);
                        }
                        else
                        {
                            gfx.DrawLine(pen, rectangleForHair.Left, rectangleForHair.Top + (float)crossHairObject.Height / 2, rectangleForHair.Right, rectangleForHair.Top + (float)crossHairObject.Height / 2);
                            // Right minus half the width is the centre x, so this is the vertical
                            // bar of the plus.
                            gfx.DrawLine(pen, rectangleForHair.Right - (float)crossHairObject.Width / 2, rectangleForHair.Top, rectangleForHair.Right - (float)crossHairObject.Width / 2, rectangleForHair.Bottom);
                        }
                        break;

                    case EllipseObject ellipse:
                        // An empty StartAngle means a full filled ellipse. Any other value draws
                        // only an unfilled arc.
                        if (ellipse.StartAngle != Rendario.Applications.Perseus.Base.Types.Angle.Empty)
                        {
                            // GDI+ measures arc angles in degrees clockwise from the x-axis. The
                            // stored start angle is turned by 180 before it is passed on.
                            gfx.DrawArc(pen, (float)(ellipse.Location.X + loc.X - ellipse.Width / 2), (float)(ellipse.Location.Y + loc.Y - ellipse.Height / 2), (float)ellipse.Width, (float)ellipse.Height, (float)ellipse.StartAngle.Degrees + 180, (float)ellipse.SweepAngle.Degrees);
                        }
                        else
                        {
                            var ellipseBrush = new SolidBrush(Color.FromArgb((int)(finalOpacity * ellipse.FillOpacity * 255), vectorGraphicsObject.OutlineColor ?? layerColor));
                            gfx.FillEllipse(ellipseBrush, (float)(ellipse.Location.X + loc.X - ellipse.Width / 2), (float)(ellipse.Location.Y + loc.Y - ellipse.Height / 2), (float)ellipse.Width, (float)ellipse.Height);
                            gfx.DrawEllipse(pen, (float)(ellipse.Location.X + loc.X - ellipse.Width / 2), (float)(ellipse.Location.Y + loc.Y - ellipse.Height / 2), (float)ellipse.Width, (float)ellipse.Height);
                        }
                        break;
                }
                // This is reached by any object that passes both filters, whether or not a case
                // matched its type.
                drawn = true;
            }

            return drawn;
        }

        /// <summary>
        /// Draws objects that have a Unit, with coordinates from the object's geometry relative to
        /// the layer's stage position. The caller has already set the Graphics transform to the
        /// layer transform, so the sizes scale with zoom.
        /// </summary>
        private bool DrawScalableVectorObjects(Graphics gfx, VectorGraphicsLayer vectorGraphicsLayer, Color layerColor, double finalOpacity, bool isDetailVisible)
        {
            var drawn = false;
            var position = vectorGraphicsLayer.StagePosition;
            foreach (var vectorGraphicsObject in vectorGraphicsLayer.VectorGraphics)
            {
                if (vectorGraphicsObject.Unit == null)
                    continue;
                // ScalableOnly objects are skipped while the layer is too small to show detail.
                // This mirrors the UnscalableOnly filter in the pixel pass.
                if (!isDetailVisible && vectorGraphicsObject.AllowedViewType == AllowedViewType.ScalableOnly)
                    continue;

                var pen = new Pen(Color.FromArgb((int)(finalOpacity * 255), vectorGraphicsObject.OutlineColor ?? layerColor), ZeroPenWidth);
                switch (vectorGraphicsObject)
                {
                    case PolyLineObject polyLine:
                        var l = polyLine.GetPointLengths(position);
                        // Here continue skips the drawn flag for a polyline with fewer than two
                        // points. Polygon and curve use break, so they still count.
                        if (l.Count <= 1)
                            continue;
                        var lP = l.ToArray();
                        var points1 = new System.Windows.Point[lP.Length];
                        for (var i = 0; i < lP.Length; i++)
                        {
                            // Y is negated, which flips the axis relative to the Graphics y-down
                            // convention.
                            points1[i] = new System.Windows.Point(ViewportTransform.ToDouble(lP[i].X), ViewportTransform.ToDouble(-lP[i].Y));
                        }
                        gfx.DrawLines(pen, points1.ToPointFArray());
                        break;

                    case PolygonObject polygonObject:
                        var p = polygonObject.GetPointLengths(position);
                        if (p.Count <= 1)
                            break;
                        var pP = p.ToArray();
                        var points2 = new System.Windows.Point[pP.Length];
                        for (var i = 0; i < pP.Length; i++)
                        {
                            points2[i] = new System.Windows.Point(ViewportTransform.ToDouble(pP[i].X), ViewportTransform.ToDouble(-pP[i].Y));
                        }

                        var polygonBrush = new SolidBrush(Color.FromArgb((int)(finalOpacity * polygonObject.FillOpacity * 255), vectorGraphicsObject.OutlineColor ?? layerColor));
                        gfx.FillPolygon(polygonBrush, points2.ToPointFArray());
                        gfx.DrawPolygon(pen, points2.ToPointFArray());
                        break;

                    case CurveObject curve:
                        var c = curve.GetPointLengths(position);
                        if (c.Count <= 1)
                            break;
                        var cP = c.ToArray();
                        var points3 = new System.Windows.Point[cP.Length];
                        for (var i = 0; i < cP.Length; i++)
                        {
                            points3[i] = new System.Windows.Point(ViewportTransform.ToDouble(cP[i].X), ViewportTransform.ToDouble(-cP[i].Y));
                        }
                        gfx.DrawCurve(pen, points3.ToPointFArray(), curve.Tension);
                        break;

                    case RectangleObject rectangle:

                        var rectangleArea = rectangle.GetBounds(position);
                        // Only Top is negated to get the top-left corner. Width and height stay
                        // positive, so the rectangle extends downward in drawing space.
                        var topLeft = new System.Windows.Point(ViewportTransform.ToDouble(rectangleArea.Left.ToBaseType()), ViewportTransform.ToDouble(-(rectangleArea.Top.ToBaseType())));
                        var widthHeight = new System.Windows.Point(ViewportTransform.ToDouble(rectangleArea.Width.ToBaseType()), ViewportTransform.ToDouble(rectangleArea.Height.ToBaseType()));

                        var rectangleBrush = new SolidBrush(Color.FromArgb((int)(finalOpacity * rectangle.FillOpacity * 255), vectorGraphicsObject.OutlineColor ?? layerColor));
                        gfx.FillRectangle(rectangleBrush, (float)topLeft.X, (float)topLeft.Y, (float)widthHeight.X, (float)widthHeight.Y);
                        gfx.DrawRectangle(pen, (float)topLeft.X, (float)topLeft.Y, (float)widthHeight.X, (float)widthHeight.Y);
                        break;

                    case CrossHairObject crossHairObject:

                        var crossRect = crossHairObject.GetBounds(position);
                        var loc = new System.Windows.Point(ViewportTransform.ToDouble(crossRect.Left.ToBaseType()), ViewportTransform.ToDouble(-(crossRect.Top.ToBaseType())));
                        var locationPointF = loc.ToPointF();
                        var crossHairRect = new RectangleF(locationPointF.X, locationPointF.Y, (float)crossHairObject.Width, (float)crossHairObject.Height);

                        if (crossHairObject.IsDiagonal)
                        {
                            gfx.DrawLine(pen, crossHairRect.Left, crossHairRect.Top, crossHairRect.Right, crossHairRect.Bottom);
                            gfx.DrawLine(pen, crossHairRect.Left, crossHairRect.Bottom, crossHairRect.Right, crossHairRect.Top);
                        }
                        else
                        {
                            gfx.DrawLine(pen, crossHairRect.Left, crossHairRect.Top + (float)crossHairObject.Height / 2, crossHairRect.Right, crossHairRect.Top + (float)crossHairObject.Height / 2);
                            gfx.DrawLine(pen, crossHairRect.Right - (float)crossHairObject.Width / 2, crossHairRect.Top, crossHairRect.Right - (float)crossHairObject.Width / 2, crossHairRect.Bottom);
                        }
                        break;

                    case EllipseObject ellipse:

                        var ellipseArea = ellipse.GetBounds(position);
                        var topLeftE = new System.Windows.Point(ViewportTransform.ToDouble(ellipseArea.Left.ToBaseType()), ViewportTransform.ToDouble(-(ellipseArea.Top.ToBaseType())));
                        var widthHeightE = new System.Windows.Point(ViewportTransform.ToDouble(ellipseArea.Width.ToBaseType()), ViewportTransform.ToDouble(ellipseArea.Height.ToBaseType()));
                        var rectangleFE = new RectangleF(topLeftE.ToPointF(), new SizeF(widthHeightE.ToPointF().X, widthHeightE.ToPointF().Y));

                        if (ellipse.StartAngle != Rendario.Applications.Perseus.Base.Types.Angle.Empty)
                        {
                            // The same 180-degree turn of the start angle as in the pixel pass.
                            gfx.DrawArc(pen, rectangleFE, (float)ellipse.StartAngle.Degrees + 180, (float)ellipse.SweepAngle.Degrees);
                        }
                        else
                        {
                            var ellipseBrush = new SolidBrush(Color.FromArgb((int)(finalOpacity * ellipse.FillOpacity * 255), vectorGraphicsObject.OutlineColor ?? layerColor));
                            gfx.FillEllipse(ellipseBrush, rectangleFE);
                            gfx.DrawEllipse(pen, rectangleFE);
                        }
                        break;
                }
                // As in the pixel pass, any object past both filters is counted, including a type
                // that matched no case.
                drawn = true;
            }

            return drawn;
        }

        /// <summary>
        /// Draws the holder outline in layer space, then fiducial markers in view space. client and
        /// dirty are passed on to the fiducial outline calls.
        /// </summary>
        private void DrawHolder(Graphics gfx, HolderOutlineLayer holderOutlineLayer, double finalOpacity, Rectangle client, Rectangle dirty)
        {
            Pen normalPen;
            // The pen is red only when the holder has fiducials and is not initialized. Otherwise
            // it is light green.
            if (!holderOutlineLayer.Holder.HasFiducials || holderOutlineLayer.Holder.Initialized)
            {
                normalPen = new Pen(Color.LightGreen, ZeroPenWidth);
            }
            else
            {
                normalPen = new Pen(Color.Red, ZeroPenWidth);
            }

            var savedTransform = gfx.Transform;
            try
            {
                var transform = this.viewportTransform.TransformForLayer(holderOutlineLayer);
                gfx.Transform = transform.ToDrawing2dMatrix();
                // Enhanced graphics take precedence over plain VectorGraphics. If a definition has
                // neither, no outline is drawn.
                if (holderOutlineLayer.Holder.HolderDefinition.VectorGraphicsEnhanced != null)
                {
                    Pen backPen;
                    if (holderOutlineLayer.Holder.HasFiducials && !holderOutlineLayer.Holder.Initialized)
                    {
                        // An uninitialized holder with fiducials keeps the red pen for the
                        // enhanced drawing too.
                        backPen = normalPen;
                    }
                    else if (viewerSettings.HolderAreasOpacity > 0.2) //enable AreaSet only when they're visible
                        {
                        // The grey level falls as area opacity rises: 0.5 gives 128 - 50 = 78, and
                        // 1.0 gives 28.
                        var val = 128 - (int)(viewerSettings.HolderAreasOpacity * 100);
                        backPen = new Pen(Color.FromArgb(val, val, val), 1);
                    }
                    else
                    {
                        backPen = normalPen;
                    }
                    // The true argument and the viewer's area opacity distinguish this call from
                    // the static outline call below, which passes false and 1.
                    DrawHolderEnhanced(gfx, backPen, viewerSettings.HolderAreasOpacity, true, holderOutlineLayer.Holder.HolderDefinition);
                }
                else if (holderOutlineLayer.Holder.HolderDefinition.VectorGraphics != null)
                {
                    DrawHolderObjects(gfx, normalPen, holderOutlineLayer.Holder.HolderDefinition);
                }
            }
            finally
            {
                gfx.Transform = savedTransform;
            }

            // Fiducial outlines are drawn after the transform is restored, so their positions are
            // converted to view pixels explicitly.
            var fiducialOutlinePen = normalPen;

            //draw fiducial outline for fiducial locations generated by the overviewfinder
            foreach (var location in holderOutlineLayer.FiducialLocations())
            {
                // These locations are in layer coordinates and are converted through the holder
                // layer.
                var pos = this.viewportTransform.LayerToView(holderOutlineLayer, location);
                DrawHolderFiducialOutline(gfx, fiducialOutlinePen, pos, finalOpacity, client, dirty);
            }

            //draw expected fiducial position for selected/overviewfinder generated fiducial location after stage R correction (regardless of fiducial generator)
            var displayPen = new Pen(Color.Cyan, 1);
            // If the stage has no rotation axis, the expected fiducials are computed for a
            // rotation of 0.
            var r = CurrentStagePosition.HasR ? CurrentStagePosition.R : new Rendario.Common.Quantities.Angle(0);
            foreach (var expectedFiducial in holderOutlineLayer.FiducialTargets(r))
            {
                var pos = this.viewportTransform.StageToView(expectedFiducial);
                // Expected positions are stage coordinates and use the cyan pen, unlike the
                // layer-based outlines above.
                DrawHolderFiducialOutline(gfx, displayPen, pos, finalOpacity, client, dirty);
            }

            //draw selected fiducial expected position rectangle
            var selectedFiducialPen = new Pen(Color.White, 2);
            // Uses the same rotation as the expected fiducials, so the white rectangle lines up
            // with one of the cyan markers.
            var selectedFiducialLocation = holderOutlineLayer.GetSelectedExpectedFiducialPosition(r);
            if (selectedFiducialLocation != null)
            {
                // Converts a 2 mm x 1.5 mm marker size into view pixels at the current zoom.
                var width = this.viewportTransform.StageToView(new Rendario.Types.Length(2, Rendario.Types.LinearUnit.Millimeters));
                var height = this.viewportTransform.StageToView(new Rendario.Types.Length(1.5, Rendario.Types.LinearUnit.Millimeters));
                var pos = this.viewportTransform.StageToView(selectedFiducialLocation);
                // The rectangle is centred on the selected fiducial by subtracting half of each
                // size from its view position.
                gfx.DrawRectangle(selectedFiducialPen, Convert.ToSingle(pos.X) - width / 2, Convert.ToSingle(pos.Y) - height / 2, width, height);
            }
        }

        /// <summary>
        /// Draw in image space
        /// </summary>
        public static void DrawHolderOutline(Graphics gfx, Pen pen, HolderDefinition holderDefinition)
        {
            // The caller must already have set the Graphics transform to image space. Enhanced
            // graphics are drawn at full opacity with the flag off. Otherwise plain VectorGraphics
            // are drawn, and with neither, nothing is drawn.
            if (holderDefinition.VectorGraphicsEnhanced != null)
            {
                DrawHolderEnhanced(gfx, pen, 1, false, holderDefinition);
            }
            else if (holderDefinition.VectorGraphics != null)
            {
                DrawHolderObjects(gfx, pen, holderDefinition);
            }
        }
    }
}
