/*
 * Draws the overlays that sit on top of viewer layers: a small handle beside a rotatable layer,
 * eight drag handles around a selected drag layer, a title band along a layer's edge, the outline
 * of a layer being resized, tile outlines with registration-coloured edges, a crosshair through a
 * selected tile and a small menu button beside it. Most methods follow the same path: project the
 * layer's visible bounds into view pixels with viewportTransform, rotate them by the negative
 * layer angle so the shape is axis-aligned, place things with simple X/Y arithmetic, then rotate
 * the results back by the layer angle. Besides drawing, several methods write the geometry they
 * drew back onto the layer objects (LollipopCenter and LollipopRadius, DragPoints and
 * DragPointRadius, SubRegionPolygon). DrawGridLines drives the tile drawing, calling DrawCrosshair
 * during its loop and DrawTileMenuButton once afterwards, which in turn uses
 * CalculateTileMenuControlLocation and CalculateLocationsOfTileMenuDots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;

using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;

using Maps.Common.Extensions;
using Maps.Common.TilingMath;
using Maps.Common.Types;
using Maps.Common.Various;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Extensions;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Types;

using Point = System.Windows.Point;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;

namespace Maps.UI.Views.ViewerControlComponents
{
    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        /// <summary>
        /// Draws a 10-pixel stub out of the middle of the layer's side edge, ending in a 6-pixel
        /// circle, and stores that circle's centre and size on the layer. The layer must implement
        /// IRotatableLayer, because the result of the as cast is dereferenced without a null check.
        /// </summary>
        private void DrawLayerLollipop(Graphics gfx, IVisibleLayer layer, Color tileSetOutlineColor)
        {
            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            FovRectangle layerBounds = layer.GetVisibleBounds();
            double layerRotation =
                ((Angle) (viewportTransform.TransformForLayer(layer)).GetAngle())
                .GetValue(AngleUnit.Degrees);
            Point[] mapLayerPoints = viewportTransform
                .LayerToView(layer, layerBounds).ToArray();

            //Rotate
            System.Windows.Media.Matrix noRotationTransform = new System.Windows.Media.Matrix();
            // Matrix.Rotate turns about the view origin, so rotating by the negative layer angle
            // makes the projected bounds axis-aligned. The same rotation by the positive angle
            // later brings the computed points back to where they belong on screen.
            noRotationTransform.Rotate(-layerRotation);
            noRotationTransform.Transform(mapLayerPoints);

            // X is halfway between corners 0 and 1 and Y is halfway between corners 1 and 2. For
            // example, corners (100,50), (300,50), (300,150) give (200,100).
            Point startLocation = new Point((mapLayerPoints[1].X - mapLayerPoints[0].X) / 2 + mapLayerPoints[0].X,
            (mapLayerPoints[2].Y - mapLayerPoints[1].Y) / 2 + mapLayerPoints[1].Y);
            // p1 sits on corner 1's X at the vertical middle of the edge; p2 is 10 pixels further
            // along +X. With the example above they are (300,100) and (310,100).
            Point p1 = new Point(mapLayerPoints[1].X, startLocation.Y);
            Point p2 = new Point(mapLayerPoints[1].X + 10, startLocation.Y);

            Point[] points = { p1, p2 };



            // A 6-by-6 square starting at p2; smallMenuDiameter/2 is integer division, giving 3.
            int smallMenuDiameter = 6;
            var menuBackground = new[]
                {
                    new System.Windows.Point(p2.X, startLocation.Y - smallMenuDiameter/2),
                    new System.Windows.Point(p2.X + smallMenuDiameter, startLocation.Y - smallMenuDiameter/2),
                    new System.Windows.Point(p2.X + smallMenuDiameter, startLocation.Y + smallMenuDiameter/2),
                    new System.Windows.Point(p2.X, startLocation.Y + smallMenuDiameter/2),
                };
            // Centre of the square, found from its opposite corners 0 and 2; in the example it is
            // (313,100).
            var menuPoints = new[]
            {
                new System.Windows.Point((menuBackground[2].X - menuBackground[0].X) / 2 + menuBackground[0].X,
                    (menuBackground[2].Y - menuBackground[0].Y) / 2 + menuBackground[0].Y),
            };



            // Undo the earlier rotation so the stub line, the circle centre and the square follow
            // the layer's on-screen angle.
            System.Windows.Media.Matrix rotationTransform = new System.Windows.Media.Matrix();
            rotationTransform.Rotate(layerRotation);
            rotationTransform.Transform(points);
            rotationTransform.Transform(menuPoints);
            rotationTransform.Transform(menuBackground);


            // Coordinates are truncated to whole pixels for the GDI+ integer point overload.
            System.Drawing.Point p1d = new System.Drawing.Point((int)points[0].X, (int)points[0].Y);
            System.Drawing.Point p2d = new System.Drawing.Point((int)points[1].X, (int)points[1].Y);

            (layer as IRotatableLayer).LollipopCenter = menuPoints[0];
            (layer as IRotatableLayer).LollipopRadius = smallMenuDiameter;
            // The centre and the value 6 are stored on the layer before drawing, so they are set
            // even when the circle below is not drawn.
            gfx.DrawLine(new Pen(tileSetOutlineColor, 2), p1d, p2d);

            // Only the active layer gets the white-filled, outlined circle; other layers show only
            // the stub line.
            if (layer == ActiveLayer)
            {
                Brush b = new SolidBrush(Color.White);
                gfx.FillEllipse(b,
                    new Rectangle((int)menuPoints[0].X - smallMenuDiameter / 2, (int)menuPoints[0].Y - smallMenuDiameter / 2, smallMenuDiameter, smallMenuDiameter));
                gfx.DrawEllipse(new Pen(tileSetOutlineColor, 1), new Rectangle((int)menuPoints[0].X - smallMenuDiameter / 2, (int)menuPoints[0].Y - smallMenuDiameter / 2, smallMenuDiameter, smallMenuDiameter));
            }



        }

        /// <summary>
        /// Computes the four corners and four edge midpoints of the selected layer, replaces the
        /// layer's DragPoints with them, and draws them only when the layer is wide enough on
        /// screen.
        /// </summary>
        private void TryDrawDragPoints(Graphics gfx, IDragLayer selectedLayer)
        {
            // Nothing is drawn or updated when no layer is selected.
            if (selectedLayer == null)
                return;

            // The selected layer is cast to IVisibleLayer for bounds and projection, so it must
            // implement that interface as well as IDragLayer.
            FovRectangle layerBounds = ((IVisibleLayer)selectedLayer).GetVisibleBounds();
            double layerRotation =
                ((Angle)
                    (viewportTransform
                        .TransformForLayer((IVisibleLayer)selectedLayer))
                        .GetAngle())
                    .GetValue(AngleUnit.Degrees);
            Point[] mapLayerPoints = viewportTransform
                .LayerToView((IVisibleLayer)selectedLayer, layerBounds).ToArray();

            //Rotate
            System.Windows.Media.Matrix noRotationTransform = new System.Windows.Media.Matrix();
            noRotationTransform.Rotate(-layerRotation);
            // Rotate into the axis-aligned frame, as in DrawLayerLollipop; the midpoints are
            // computed there and then rotated back.
            noRotationTransform.Transform(mapLayerPoints);

            Point topLeft = mapLayerPoints[0];
            Point topRight = mapLayerPoints[1];
            Point bottomRight = mapLayerPoints[2];
            Point bottomLeft = mapLayerPoints[3];
            // Each midpoint is the average of two neighbouring corners; midLeft, for instance,
            // lies between topLeft and topRight. Averaging before or after a rotation gives the
            // same point, so the order of these steps does not change the result.
            Point midLeft = new Point(topLeft.X + (topRight.X - topLeft.X) / 2, topLeft.Y + (topRight.Y - topLeft.Y) / 2);
            Point midRight = new Point(topRight.X + (bottomRight.X - topRight.X) / 2, topRight.Y + (bottomRight.Y - topRight.Y) / 2);
            Point midBottom = new Point(bottomRight.X + (bottomLeft.X - bottomRight.X) / 2, bottomRight.Y + (bottomLeft.Y - bottomRight.Y) / 2);
            Point midTop = new Point(bottomLeft.X + (topLeft.X - bottomLeft.X) / 2, bottomLeft.Y + (topLeft.Y - bottomLeft.Y) / 2);

            // Corners and midpoints alternate around the outline, and the index of each entry
            // matches the DragHandlerPoint built from it below.
            var points = new[]
            {
                topLeft,
                midLeft,
                topRight,
                midRight,
                bottomRight,
                midBottom,
                bottomLeft,
                midTop,
            };

            System.Windows.Media.Matrix rotationTransform = new System.Windows.Media.Matrix();
            rotationTransform.Rotate(layerRotation);
            rotationTransform.Transform(points);



            // The stored radius is the full DragHandleDiameter, while the circles drawn below use
            // half of it as their diameter.
            selectedLayer.DragPointRadius = DragHandleDiameter;


            // The list is cleared and rebuilt on every call, so it always holds exactly eight
            // points for the latest view.
            selectedLayer.DragPoints.Clear();
            // Each corner carries the flags of both edges that meet there, and each midpoint
            // carries the flag of its single edge.
            selectedLayer.DragPoints.AddRange(new List<DragHandlerPoint>
            {
                new DragHandlerPoint(points[0], EdgeMode.TrailingScanEdge | EdgeMode.LeadingEdge),
                new DragHandlerPoint(points[1], EdgeMode.LeadingEdge),
                new DragHandlerPoint(points[2], EdgeMode.LeadingEdge | EdgeMode.LeadingScanEdge),
                new DragHandlerPoint(points[3], EdgeMode.LeadingScanEdge),
                new DragHandlerPoint(points[4], EdgeMode.LeadingScanEdge | EdgeMode.TrailingEdge),
                new DragHandlerPoint(points[5], EdgeMode.TrailingEdge),
                new DragHandlerPoint(points[6], EdgeMode.TrailingScanEdge | EdgeMode.TrailingEdge),
                new DragHandlerPoint(points[7], EdgeMode.TrailingScanEdge)
            });

            // The drag points are already updated at this stage; only the drawing is skipped when
            // the first edge is 52 pixels or shorter.
            if (DistanceBetween(topLeft, topRight) > 52)
            {
                Brush b = new SolidBrush(Color.White);
                foreach (var point in points)
                {
                    // The circle is centred on the point by offsetting by half its size on each
                    // axis.
                    const float cornerWidth = DragHandleDiameter/2f;
                    const float cornerHeight = cornerWidth;
                    gfx.FillEllipse(b,
                        (float)(point.X - cornerWidth / 2f),
                        (float)(point.Y - cornerHeight / 2f),
                        cornerWidth,
                        cornerHeight);
                    gfx.DrawEllipse(new Pen(selectedLayerOutlineColor),
                        (float)(point.X - cornerWidth / 2f),
                        (float)(point.Y - cornerHeight / 2f),
                        cornerWidth,
                        cornerHeight);
                }

            }



        }

        /// <summary>
        /// Draws a filled band holding the layer's name along one edge of the layer and returns
        /// false, without drawing anything, when the text is wider than that edge on screen. In
        /// every other case it returns true, including when annotations are off or the name is
        /// empty.
        /// </summary>
        private bool TryDrawLayerTitle(Graphics gfx, IVisibleLayer layer, Rectangle client, double finalOpacity, Color outlineColor)
        {
            var text = layer.DisplayName;

            /***
             * Draw the Layer's title
             ***/
            if (showLayerAnnotations && !hideAllAnnotations && !string.IsNullOrEmpty(text))
            {
                // The text is measured once here; its height sets the thickness of the band and
                // its width is checked against the space available.
                System.Drawing.Font font = GlobalAnnotationFont;
                SizeF textSize = gfx.MeasureString(text, font);

                // Band thickness in pixels is the text height plus the header padding.
                float textHorizontalLengthPixels = textSize.Height + headerPaddingPixels;
                FovRectangle boundsMeters = layer.GetVisibleBounds();
                // Projects the layer's left edge, from Left/Bottom to Left/Top, to measure how
                // many pixels its height covers.
                var visibleTopLinePixels = viewportTransform.LayerToView(layer, new[]
                                {
                                                new PointLength(
                                                    boundsMeters.Left.ToFeiType(),
                                                    boundsMeters.Bottom.ToFeiType()),
                                                new PointLength(
                                                    boundsMeters.Left.ToFeiType(),
                                                    boundsMeters.Top.ToFeiType()),
                                            });
                var topVectorPixels = visibleTopLinePixels[1] - visibleTopLinePixels[0];
                double topVectorLengthPixels = Math.Sqrt(Math.Pow(topVectorPixels.X, 2) + Math.Pow(topVectorPixels.Y, 2));
                // Pixels are converted to meters using the ratio of the layer height to its
                // projected length. For example, a 2 m height drawn over 400 px gives 0.005 m per
                // pixel, so a 20 px band is 0.1 m thick.
                double textHorizontalLengthMeters = textHorizontalLengthPixels * (boundsMeters.Height.Meters / topVectorLengthPixels);
                // The band spans the layer's full width and is one band-thickness tall, with its Y
                // placed half a thickness above the layer's Top.
                FovRectangle titleBoundsMeters = new FovRectangle(
                    boundsMeters.X.ToBaseType(),
                    boundsMeters.Top.ToBaseType() + new Length(textHorizontalLengthMeters, LinearUnit.Meters).ToBaseType() / 2,
                    boundsMeters.Width.ToBaseType(),
                    new Length(textHorizontalLengthMeters, LinearUnit.Meters).ToBaseType()
                    );

                // Projects a line across the full band width, half a band thickness below
                // titleBoundsMeters.Top; this is the line the text is laid along.
                var visibleTopLineTitlePixels = viewportTransform.LayerToView(layer, new[]
                                                {
                                                new PointLength(
                                                    titleBoundsMeters.Left.ToFeiType(),
                                                    titleBoundsMeters.Top.ToFeiType() - new Length(textHorizontalLengthMeters, LinearUnit.Meters)/2),
                                                new PointLength(
                                                    titleBoundsMeters.Right.ToFeiType(),
                                                    titleBoundsMeters.Top.ToFeiType() - new Length(textHorizontalLengthMeters, LinearUnit.Meters)/2),

                    });
                var clientRectangle = new System.Drawing.Rectangle(client.X, client.Y, client.Width, client.Height);
                // Clips that line to the client area; if the clip does not yield exactly two
                // points, the unclipped ends are used instead.
                System.Windows.Point[] points = Geometry.IntersectionPointsOf(visibleTopLineTitlePixels[0], visibleTopLineTitlePixels[1], clientRectangle);
                if (points.Length != 2)
                {
                    points = new System.Windows.Point[] { new System.Windows.Point(visibleTopLineTitlePixels[0].X, visibleTopLineTitlePixels[0].Y), new System.Windows.Point( visibleTopLineTitlePixels[1].X, visibleTopLineTitlePixels[1].Y) };
                }
                // Shrinking by one pixel makes a point lying on the client border test as outside,
                // so p1 takes points[0] only when it is strictly inside, and otherwise points[1].
                clientRectangle.Inflate(-1, -1);
                System.Windows.Point p1;
                if (clientRectangle.Contains(new System.Drawing.Point((int)points[0].X, (int)points[0].Y)))
                {
                    p1 = points[0];
                }
                else
                {
                    p1 = points[1];
                }


                // The layer's on-screen rotation in degrees, used to move in and out of the
                // axis-aligned frame.
                double angle =
                    ((Angle)
                        (viewportTransform
                            .TransformForLayer(layer))
                            .GetAngle())
                        .GetValue(AngleUnit.Degrees);







                //Rotate
                System.Windows.Media.Matrix noRotationTransform = new System.Windows.Media.Matrix();
                noRotationTransform.Rotate(-angle);
                var noRotationPoints = new[]
                {
                    points[0],
                    points[1],
                    p1,
                    new System.Windows.Point(visibleTopLineTitlePixels[0].X,visibleTopLineTitlePixels[0].Y),
                    new System.Windows.Point(visibleTopLineTitlePixels[1].X,visibleTopLineTitlePixels[1].Y)
                };
                // After this rotation, entries 0 and 1 are the clipped ends, 2 is p1, and 3 and 4
                // are the unclipped ends, all in the axis-aligned frame.
                noRotationTransform.Transform(noRotationPoints);

                // The unclipped band width; a title that does not fit here is not drawn at all.
                var width = Math.Abs(noRotationPoints[4].X - noRotationPoints[3].X);
                if(textSize.Width > width)
                {
                    return false;
                }


                double axisXOfTitleCenterPoint;
                // The title is centred on the visible part of the band by default.
                axisXOfTitleCenterPoint = axisXOfTitleCenterPoint = (noRotationPoints[1].X + noRotationPoints[0].X) / 2;
                var visibleBandLength = Math.Abs(noRotationPoints[1].X - noRotationPoints[0].X);
                // When the text is wider than the visible part, it is pushed inward only on a side
                // where p1 lies on that border. For example, with the visible part spanning 0 to
                // 100, a 150-wide text and p1.X equal to 0, the centre moves from 50 to 75, so the
                // text spans 0 to 150.
                if (textSize.Width > visibleBandLength)
                {
                    double leftX;
                    double rightX;
                    if (noRotationPoints[0].X < noRotationPoints[1].X)
                    {
                        leftX = noRotationPoints[0].X;
                        rightX = noRotationPoints[1].X;
                    }
                    else
                    {
                        leftX = noRotationPoints[1].X;
                        rightX = noRotationPoints[0].X;
                    }
                    // The ends are ordered by X first because the clip may return them in either
                    // order.
                    if (axisXOfTitleCenterPoint - textSize.Width / 2f < leftX)
                    {

                        // DoubleEqualsWithDelta compares within a tolerance, because p1 comes from
                        // the same rotated values and may not match exactly.
                        if (noRotationPoints[2].X.DoubleEqualsWithDelta(leftX))
                            axisXOfTitleCenterPoint = leftX + textSize.Width / 2f;
                    }

                    if (axisXOfTitleCenterPoint + textSize.Width / 2f > rightX)
                    {
                        if (noRotationPoints[2].X.DoubleEqualsWithDelta(rightX))
                            axisXOfTitleCenterPoint = rightX - textSize.Width / 2f;
                    }
                }






                // Rebuilds the title centre on the band's line and rotates it back into screen
                // coordinates.
                noRotationPoints = new[]
                {
                    new System.Windows.Point(axisXOfTitleCenterPoint,noRotationPoints[1].Y),
                };

                var rotationTransform = new System.Windows.Media.Matrix();
                rotationTransform.Rotate(angle);
                rotationTransform.Transform(noRotationPoints);





                System.Windows.Point drawHere = noRotationPoints[0];

                // Graphics.Save captures the transform, smoothing mode and text rendering hint,
                // and the finally block restores them so later drawing is unaffected.
                var state = gfx.Save();
                try
                {

                    // Alpha is finalOpacity times 0xC0 (192), rounded by Convert.ToInt32; an
                    // opacity of 0.5 gives 96.
                    var color = Color.FromArgb(Convert.ToInt32(finalOpacity * 0xC0), outlineColor);
                    Pen outlinePen = new Pen(color, 2);
                    Brush polyPolygonBrush = new SolidBrush(color);
                    gfx.SmoothingMode = SmoothingMode.AntiAlias;
                    gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                    // The band outline and fill use the layer's projection of titleBoundsMeters,
                    // not the clipped line.
                    var borderPolygons = viewportTransform.LayerToView(layer, titleBoundsMeters);
                    gfx.DrawPolygon(outlinePen, borderPolygons.ToPointFArray());
                    gfx.FillPolygon(polyPolygonBrush, borderPolygons.ToPointFArray());

                    // Keeps the text from being drawn upside down. An angle of 120 becomes 300,
                    // which faces the same way as -60, and -120 becomes -300, which faces the same
                    // way as 60.
                    var rotateBy = angle % 180d;
                    if (rotateBy > 90d)
                    {
                        rotateBy += 180d;
                    }
                    if (rotateBy < -90d)
                    {
                        rotateBy -= 180d;
                    }

                    // The transform is reset, then rotated about the origin, then translated to
                    // drawHere; the Append order applies the rotation before the move.
                    gfx.ResetTransform();
                    gfx.RotateTransform((float)rotateBy, MatrixOrder.Append);
                    gfx.TranslateTransform((float)drawHere.X, (float)drawHere.Y, MatrixOrder.Append);

                    // A negative half-size offset centres the string on drawHere.
                    gfx.DrawString(text, font, layerCaptionBrush, new PointF(-textSize.Width / 2, -textSize.Height / 2));
                }
                finally
                {
                    gfx.Restore(state);
                }




            }
            // Also reached when nothing was drawn because annotations are hidden or the name is
            // empty.
            return true;
        }
        /// <summary>
        /// Outlines the layer's new size in resizeOutlineColor while a resize drag is in progress;
        /// nothing is drawn otherwise.
        /// </summary>
        private void DrawDragMarker(Graphics gfx)
        {
            if (currentDrag != null && currentDrag.Mode == DragHandler.DragMode.Resize)
            {
                // The ResizeLayer bounds are projected with the DragLayer's transform.
                var points = viewportTransform.LayerToView(currentDrag.DragLayer, currentDrag.ResizeLayer.GetVisibleBounds());

                gfx.DrawPolygon(new Pen(resizeOutlineColor, 2), points.ToPointFArray());
            }
        }

        /// <summary>
        /// Narrows both coordinates to float for GDI+.
        /// </summary>
        private PointF ToPointF(System.Windows.Point point)
        {
            return new PointF((float)point.X, (float)point.Y);
        }

        /// <summary>
        /// Returns the view-pixel corners of the first selected tile, scanning row by row, or null
        /// when no tile is selected.
        /// </summary>
        private PointF[] GetSelectedTileRect(TileLayer tileLayer, Graphics gfx, Rectangle client, StagePositioning positioning)
        {
            var transform = viewportTransform.TransformForLayer(tileLayer);
            for (int row = 0; row < tileLayer.Tiles.GetLength(0); row++)
            {
                for (int col = 0; col < tileLayer.Tiles.GetLength(1); col++)
                {
                    if (tileLayer.Tiles[row, col].IsSelected)
                    {
                        // The tile array is indexed [row, col] while
                        // GetTileArea_IgnoreScanRotation takes column first.
                        var tileArea = positioning.GetTileArea_IgnoreScanRotation((uint)col, (uint)row);

                        var tileViewRect = viewportTransform.ToWindowsPoints(tileArea);
                        transform.Transform(tileViewRect);

                        return new[] { ToPointF(tileViewRect[0]), ToPointF(tileViewRect[1]), ToPointF(tileViewRect[2]), ToPointF(tileViewRect[3]) };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Draws four segments that start at the midpoints of the tile's sides and run out to the
        /// client borders: two parallel to one pair of sides and two to the other, leaving the
        /// tile's inside clear. Yellow is used when no pen is given.
        /// </summary>
        private void DrawCrosshair(PointF[] tileViewRect, Graphics gfx, Rectangle client, Pen pen = null)
        {
            if (pen == null)
                pen = Pens.Yellow;

            // Finds the corner with the smallest Y, which is topmost on screen; on a tie the first
            // index wins, and if no corner is above client.Height, index 0 is kept.
            float minY = client.Height;
            int topMostPoint = 0;
            for (int index = 0; index < tileViewRect.Length; ++index)
            {
                if (tileViewRect[index].Y < minY)
                {
                    minY = tileViewRect[index].Y;
                    topMostPoint = index;
                }
            }

            double alpha;
            // alpha is the angle of the side that leaves the topmost corner, with corner 3
            // wrapping round to corner 0.
            if (topMostPoint == 3)
            {
                alpha = Math.Atan((tileViewRect[0].Y - tileViewRect[3].Y) / (tileViewRect[0].X - tileViewRect[3].X));
            }
            else
            {
                alpha = Math.Atan((tileViewRect[topMostPoint + 1].Y - tileViewRect[topMostPoint].Y) /
                                  (tileViewRect[topMostPoint + 1].X - tileViewRect[topMostPoint].X));
            }
            // When that side falls more steeply than 45 degrees, start one corner earlier, so the
            // first side becomes the one ending at the topmost corner. This can give -1, which the
            // switch handles like 3.
            if (alpha > Math.PI / 4)
            {
                topMostPoint -= 1;
            }

            // Reorders the corners so that inputSide[0] to [1] is the chosen side and the rest
            // follow in the same winding.
            PointF[] inputSide;
            switch (topMostPoint)
            {
                case -1:
                    inputSide = new[]
                           {
                            tileViewRect[3],
                            tileViewRect[0],
                            tileViewRect[1],
                            tileViewRect[2]
                           };
                    break;
                case 0:
                    inputSide = new[]
                           {
                            tileViewRect[0],
                            tileViewRect[1],
                            tileViewRect[2],
                            tileViewRect[3]
                           };
                    break;
                case 1:
                    inputSide = new[]
                           {
                               tileViewRect[1],
                               tileViewRect[2],
                               tileViewRect[3],
                               tileViewRect[0]
                           };
                    break;
                case 2:
                    inputSide = new[]
                           {
                               tileViewRect[2],
                               tileViewRect[3],
                               tileViewRect[0],
                               tileViewRect[1]
                           };
                    break;
                case 3:
                    inputSide = new[]
                           {
                               tileViewRect[3],
                               tileViewRect[0],
                               tileViewRect[1],
                               tileViewRect[2]
                           };
                    break;
                default:
                    inputSide = new[]
                           {
                               tileViewRect[0],
                               tileViewRect[1],
                               tileViewRect[2],
                               tileViewRect[3]
                           };
                    break;
            }

            // alpha is first the slope angle θ of side 0-1, then turned into π/2 − θ, so
            // 1/tan(alpha) equals tan θ.
            alpha = Math.Atan((inputSide[1].Y - inputSide[0].Y) / (inputSide[1].X - inputSide[0].X));
            alpha = Math.PI / 2 - alpha;
            // Segment 1 runs from the midpoint of side 0-1 to the top border (Y = 0),
            // perpendicular to that side.
            PointF sidePoint1 = new PointF((inputSide[0].X + inputSide[1].X) / 2f, (inputSide[0].Y + inputSide[1].Y) / 2f);
            // For an axis-aligned tile, θ is 0 and tan(alpha) is very large, so the X offset
            // vanishes; corners (10,10), (30,10), (30,20), (10,20) give a vertical line from
            // (20,10) to (20,0).
            PointF sidePoint2 = new PointF((inputSide[0].X + inputSide[1].X) / 2f + (inputSide[0].Y + inputSide[1].Y) / 2f / (float)Math.Tan(alpha), 0);
            PointF sidePoint3 = new PointF((inputSide[0].X + inputSide[3].X) / 2f, (inputSide[0].Y + inputSide[3].Y) / 2f);
            // Segment 2 runs from the midpoint of side 0-3 to the left border (X = 0), parallel to
            // side 0-1; in the example above it runs from (10,15) to (0,15).
            PointF sidePoint4 = new PointF(0, (inputSide[0].Y + inputSide[3].Y) / 2f - (inputSide[0].X + inputSide[3].X) / 2f / (float)Math.Tan(alpha));
            PointF sidePoint5 = new PointF((inputSide[1].X + inputSide[2].X) / 2f, (inputSide[1].Y + inputSide[2].Y) / 2f);
            // Segment 3 runs from the midpoint of side 1-2 to the right border, parallel to side
            // 0-1.
            PointF sidePoint6 = new PointF(client.Width, (inputSide[1].Y + inputSide[2].Y) / 2f + (client.Width - (inputSide[1].X + inputSide[2].X) / 2f) / (float)Math.Tan(alpha));
            PointF sidePoint7 = new PointF((inputSide[3].X + inputSide[2].X) / 2f, (inputSide[3].Y + inputSide[2].Y) / 2f);
            // Segment 4 runs from the midpoint of side 3-2 to the bottom border, perpendicular to
            // side 0-1. All four assume the quad has parallel opposite sides.
            PointF sidePoint8 = new PointF((inputSide[3].X + inputSide[2].X) / 2f - (client.Height - (inputSide[3].Y + inputSide[2].Y) / 2f) / (float)Math.Tan(alpha), client.Height);


            gfx.DrawLine(pen, sidePoint1, sidePoint2);
            gfx.DrawLine(pen, sidePoint3, sidePoint4);
            gfx.DrawLine(pen, sidePoint5, sidePoint6);
            gfx.DrawLine(pen, sidePoint7, sidePoint8);
        }

        /// <summary>
        /// Maps two layer points to the view and draws the part of the line that crosses the client
        /// rectangle. Returns true only when the clip yields exactly two points, and false with
        /// nothing drawn otherwise.
        /// </summary>
        private bool DrawGridLine(Graphics gfx, Color color, PointLength p1, PointLength p2, RectangleF clientRectangle, System.Windows.Media.Matrix transform)
        {
            Point[] vertices = new Point[2];
            // Y is negated before the matrix is applied, so positive layer Y points up on screen.
            vertices[0] = new Point(ViewportTransform.ToDouble(p1.X), -ViewportTransform.ToDouble(p1.Y));
            vertices[1] = new Point(ViewportTransform.ToDouble(p2.X), -ViewportTransform.ToDouble(p2.Y));

            transform.Transform(vertices);
            var size = new Rectangle((int)Math.Round(clientRectangle.X), (int)Math.Round(clientRectangle.Y), (int)Math.Round(clientRectangle.Width), (int)Math.Round(clientRectangle.Height));

            // The client rectangle is rounded to whole pixels before clipping.
            Point[] intersections = Geometry.IntersectionPointsOf(vertices[0], vertices[1], size);
            if (intersections.Length == 2)
            {
                gfx.DrawLine(new Pen(color, 1f), new PointF((float)intersections[0].X, (float)intersections[0].Y), new PointF((float)intersections[1].X, (float)intersections[1].Y));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws each tile's hatch fill, outline and registration-coloured edges. It also draws the
        /// crosshair for the first selected tile and, after all tiles, the menu button for the last
        /// qualifying selected tile.
        /// </summary>
        private void DrawGridLines(TileLayer tileLayer, Graphics gfx, double finalOpacity, Rectangle client, StagePositioning positioning)
        {
            // Ensures at most one crosshair is drawn per call.
            bool crosshairDrawn = false;

            // Unlike GetSelectedTileRect, this asks for the layer transform with the extra true
            // argument.
            var transform = viewportTransform.TransformForLayer(tileLayer, true);
            bool hasAcquiredTiles = tileLayer.HasAcquiredTiles;
            var ShowTileLayerGridLines = tileLayer.ShowGridLines;
            PointF[] tileMenuButtonPoints = null;

            Color fillColorTemp;
            var highlightEdges = new Color[] { Color.Black, Color.Black, Color.Black, Color.Black };
            for (int row = 0; row < tileLayer.Tiles.GetLength(0); row++)
            {
                for (int col = 0; col < tileLayer.Tiles.GetLength(1); col++)
                {
                    var tileData = tileLayer.Tiles[row, col];
                    // Colours are looked up before the skip test below, so fillColorTemp is always
                    // assigned when it is read.
                    var outlineColor = GetOutlineColor(tileData, hasAcquiredTiles, out fillColorTemp, !tileLayer.IsSelected);

                    // When grid lines are hidden, only selected tiles are drawn.
                    if (!tileLayer.ShowGridLines && !tileData.IsSelected)
                        continue;

                    var tileArea = positioning.GetTileArea_IgnoreScanRotation((uint)col, (uint)row);

                    var tileViewRect = viewportTransform.ToWindowsPoints(tileArea);
                    transform.Transform(tileViewRect);
                    var tileViewRectF = tileViewRect.ToPointFArray();
                    // Tiles that fail ViewContains get no fill, outline or menu position, but can
                    // still get the crosshair below.
                    if (ViewContains(tileViewRect, client))
                    {
                        int lineWidth = 1;
                        // A 4-pixel outline marks a selected tile in a selected layer; all other
                        // tiles use 1 pixel.
                        if (tileLayer.IsSelected && tileData.IsSelected)
                            lineWidth = 4;

                        if (!fillColorTemp.Equals(Color.Empty))
                        {
                            // Alpha is finalOpacity times 255, truncated by the int cast; 0.5
                            // gives 127.
                            var hatchColor = Color.FromArgb((int)(finalOpacity * 0xFF), fillColorTemp);

                            gfx.FillPolygon(new HatchBrush(HatchStyle.Percent20, hatchColor, Color.Transparent), tileViewRectF);
                        }

                        if (!outlineColor.Equals(Color.Empty))
                        {
                            outlineColor = Color.FromArgb((int)(finalOpacity * 0xFF), outlineColor);
                            gfx.DrawPolygon(new Pen(outlineColor, lineWidth), tileViewRectF);
                        }

                        // Edge colours default to the outline colour and are replaced by
                        // DrawEdge's output only for registered tiles while grid lines are shown.
                        var drawableEdges = new Color[] { outlineColor, outlineColor, outlineColor, outlineColor };

                        // Edges run from each corner to the next, covering top, right, bottom and
                        // left in turn, each with its own validity flag.
                        if (tileData.RegistrationDetails.IsRegistered && ShowTileLayerGridLines)
                        {
                            DrawEdge(tileViewRectF[0], tileViewRectF[1], finalOpacity, gfx, lineWidth, tileData.RegistrationDetails.IsValid, tileData.RegistrationDetails.TopRegistrationIsValid, out drawableEdges[0]);
                            DrawEdge(tileViewRectF[1], tileViewRectF[2], finalOpacity, gfx, lineWidth, tileData.RegistrationDetails.IsValid, tileData.RegistrationDetails.RightRegistrationIsValid, out drawableEdges[1]);
                            DrawEdge(tileViewRectF[2], tileViewRectF[3], finalOpacity, gfx, lineWidth, tileData.RegistrationDetails.IsValid, tileData.RegistrationDetails.BottomRegistrationIsValid, out drawableEdges[2]);
                            DrawEdge(tileViewRectF[3], tileViewRectF[0], finalOpacity, gfx, lineWidth, tileData.RegistrationDetails.IsValid, tileData.RegistrationDetails.LeftRegistrationIsValid, out drawableEdges[3]);
                        }

                        // Later qualifying tiles overwrite earlier ones, so the button goes to the
                        // last such tile in row-major order. None is recorded in Region or Point
                        // selection mode.
                        if (tileLayer.IsSelected && tileData.IsSelected && ((this.selectionModeToggle.SelectionMode != SelectionMode.Region) && (this.selectionModeToggle.SelectionMode != SelectionMode.Point)))
                        {
                            tileMenuButtonPoints = tileViewRectF;
                            highlightEdges = drawableEdges;
                        }
                    }

                    // The crosshair is drawn inside the loop, so tiles drawn after it paint over
                    // it.
                    if (!crosshairDrawn && tileData.IsSelected && SelectedTileCrosshairEnabled)
                    {
                        crosshairDrawn = true;
                        DrawCrosshair(tileViewRectF, gfx, client);
                    }
                }
            }

            // Drawn after the loop, so the button sits above every tile.
            if (tileMenuButtonPoints != null)
            {
                DrawTileMenuButton(gfx, tileMenuButtonPoints, highlightEdges, tileLayer);
            }
        }

        /// <summary>
        /// Repaints only when the value actually changes.
        /// </summary>
        public bool HighlightSubregion
        {
            get
            {
                return this.highlightSubregion;
            }
            set
            {
                if (this.highlightSubregion != value)
                {
                    this.highlightSubregion = value;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// Draws a small button with three dots just outside the selected tile's right edge,
        /// coloured like that edge, and stores its polygon on the tile layer.
        /// </summary>
        private void DrawTileMenuButton(Graphics gfx, PointF[] tileViewRect, Color[] tileEdgeColors, TileLayer tileLayer)
        {
            int menuDiameter = 10;
            float dotSize = 4;
            // No button for tiles whose first side is shorter than twice the menu diameter, 20
            // pixels.
            if (DistanceBetween(new System.Windows.Point(tileViewRect[0].X, tileViewRect[0].Y), new System.Windows.Point(tileViewRect[1].X, tileViewRect[1].Y)) < menuDiameter * 2)
            {
                return;
            }
            PointF topRightCorner = this.FindTopRightCornerOfSelectedTile(tileViewRect);

            // Locates the corner returned by FindTopRightCornerOfSelectedTile by exact equality;
            // if none matches, index 0 is used.
            int rightCornerIndex = 0;
            for (int index = 0; index < 4; ++index)
            {
                if (tileViewRect[index] == topRightCorner)
                {
                    rightCornerIndex = index;
                    break;
                }
            }

            // The neighbouring corners wrap around the four indices, so right corner 0 gives left
            // 3 and bottom 1.
            int leftCornerIndex = rightCornerIndex - 1 < 0? 3: rightCornerIndex - 1;
            int bottomCornerIndex = rightCornerIndex + 1 > 3? 0: rightCornerIndex + 1;
            PointF topLeftCorner = tileViewRect[leftCornerIndex];
            PointF bottomRightCorner = tileViewRect[bottomCornerIndex];

            PointF[] dotLocations;
            var tileMenuButtonPolygon = this.CalculateTileMenuControlLocation(topRightCorner, topLeftCorner, bottomRightCorner, menuDiameter, out dotLocations, dotSize);

            // The colour of the edge that starts at the right corner and runs toward the bottom
            // corner; TileEdgeGoodToGood is shown as TileStatusAlignedGood instead.
            var edgeColor = tileEdgeColors[rightCornerIndex];
            if (edgeColor == TileEdgeGoodToGood)
            {
                edgeColor = TileStatusAlignedGood;
            }

            var fillBrush = new SolidBrush(edgeColor);
            var dotBrush = new SolidBrush(Color.Black);
            gfx.FillPolygon(fillBrush, tileMenuButtonPolygon);

            foreach (var dotLocation in dotLocations)
            {
                // Each dot location is used as the top-left of a dotSize square box, not as its
                // centre.
                gfx.FillEllipse(dotBrush, dotLocation.X, dotLocation.Y, dotSize, dotSize);
            }


            // Stored even when unchanged, so the layer always holds the polygon that was last
            // drawn.
            tileLayer.SubRegionPolygon = tileMenuButtonPolygon;
        }

        /// <summary>
        /// Builds the button as a four-point polygon from unit vectors along the tile's top and
        /// right edges, starting at the top-right corner, and computes the positions of its three
        /// dots.
        /// </summary>
        private PointF[] CalculateTileMenuControlLocation(PointF topRightCornerOfTile, PointF topLeftCornerOfTile, PointF bottomRightCornerOfTile, int menuSize, out PointF[] dotLocations, float dotWidth)
        {
            Vector topLeftPoint = this.VectorFromPoint(topLeftCornerOfTile);
            Vector topRightPoint = this.VectorFromPoint(topRightCornerOfTile);
            Vector bottomRightPoint = this.VectorFromPoint(bottomRightCornerOfTile);

            float menuHorizontalSideLength = menuSize;
            float menuVerticalSideLength = menuSize*3;

            // horizontalUnit points from the top-right corner toward the top-left; dividing by the
            // length gives a unit vector, which needs edges of non-zero length.
            Vector horizontalUnit = topLeftPoint - topRightPoint;
            Vector normalizedHorizontalUnit = horizontalUnit / horizontalUnit.Length;

            Vector verticalUnit = bottomRightPoint - topRightPoint;
            Vector normalizedVerticalUnit = verticalUnit / verticalUnit.Length;

            Vector firstPointVector = topRightPoint;
            // Subtracting the inward unit moves the button outward, away from the tile. It is
            // menuSize wide (10) and three times that tall (30).
            Vector secondPointVector = firstPointVector - (double)menuHorizontalSideLength * normalizedHorizontalUnit;
            Vector thirdPointVector = firstPointVector + (double)menuVerticalSideLength * normalizedVerticalUnit;
            Vector fourthPointVector = thirdPointVector - (double)menuHorizontalSideLength * normalizedHorizontalUnit;

            PointF firstPoint = this.PointFromVector(firstPointVector);
            PointF secondPoint = this.PointFromVector(secondPointVector);
            // Points three and four are taken from the fourth and third vectors, so the polygon
            // goes round the outline instead of crossing itself.
            PointF thirdPoint = this.PointFromVector(fourthPointVector);
            PointF fourthPoint = this.PointFromVector(thirdPointVector);

            float shiftDistance = menuHorizontalSideLength/2;
            // Every point moves down by half the width, 5 pixels.
            firstPoint = this.ShiftPointDown(firstPoint, normalizedVerticalUnit, shiftDistance);
            secondPoint = this.ShiftPointDown(secondPoint, normalizedVerticalUnit, shiftDistance);
            thirdPoint = this.ShiftPointDown(thirdPoint, normalizedVerticalUnit, shiftDistance);
            fourthPoint = this.ShiftPointDown(fourthPoint, normalizedVerticalUnit, shiftDistance);

            // The two outer corners are then pulled toward each other by a third of the width,
            // making a trapezoid. With the top-right corner at (100,50) on an axis-aligned tile
            // the result is (100,55), (110,58.33), (110,81.67), (100,85).
            float offsetFromBackgroundRectangle = menuHorizontalSideLength / 3;

            Vector secondPointMenuVector = this.VectorFromPoint(secondPoint);
            Vector thirdPointMenuVector = this.VectorFromPoint(thirdPoint);

            Vector fifthPointVector = secondPointMenuVector + offsetFromBackgroundRectangle*normalizedVerticalUnit;
            Vector sixthPointVector = thirdPointMenuVector - offsetFromBackgroundRectangle*normalizedVerticalUnit;

            secondPoint = this.PointFromVector(fifthPointVector);
            thirdPoint = this.PointFromVector(sixthPointVector);

            var tileMenuButtonPolygon = new[]
                {
                    firstPoint,
                    secondPoint,
                    thirdPoint,
                    fourthPoint
                };
            // The unit vectors are passed on so the dots line up with the button's slant.
            dotLocations = CalculateLocationsOfTileMenuDots(tileMenuButtonPolygon, normalizedHorizontalUnit, normalizedVerticalUnit, dotWidth);

            return tileMenuButtonPolygon;
        }

        /// <summary>
        /// Moves a point by shiftDistance along the given vector, which is expected to be a unit
        /// vector.
        /// </summary>
        private PointF ShiftPointDown(PointF point, Vector verticalVector, float shiftDistance)
        {
            Vector shiftedVector = this.VectorFromPoint(point) + shiftDistance*verticalVector;
            return this.PointFromVector(shiftedVector);
        }

        /// <summary>
        /// Narrows to float for GDI+ drawing.
        /// </summary>
        private PointF PointFromVector(Vector vector)
        {
            return new PointF((float) vector.X, (float) vector.Y);
        }


        /// <summary>
        /// Widens a GDI+ point to a vector for the arithmetic above.
        /// </summary>
        private Vector VectorFromPoint(PointF point)
        {
            return new Vector(point.X, point.Y);
        }

        /// <summary>
        /// Places three dots in a column along the button's inner edge, centred on its length and
        /// set in from that edge. Each result is the top-left of a dot's bounding box.
        /// </summary>
        private PointF[] CalculateLocationsOfTileMenuDots(PointF[] menuPolygon, Vector horizontalMenuSideVector, Vector verticalMenuSideVector, float dotWidth)
        {
            PointF firstPoint = menuPolygon[0];
            PointF secondPoint = menuPolygon[1];
            PointF thirdPoint = menuPolygon[3];
            Vector firstPointVector = this.VectorFromPoint(firstPoint);

            // The half dot width is subtracted from every offset so the results can be used as box
            // corners.
            double widthOfDotHalf = dotWidth / 2f;

            // The length of the inner edge, between polygon corners 0 and 3; 30 in the example
            // above, giving a middle offset of 15 − 2 = 13.
            double menuVerticalLineLength = DistanceBetween(firstPoint.ToWindowsPoint(), thirdPoint.ToWindowsPoint());
            double edgeOfDotDistance = menuVerticalLineLength / 2;
            edgeOfDotDistance -= widthOfDotHalf;

            // Dot spacing is a third of that length minus half a dot: 10 − 2 = 8 with a 4-pixel
            // dot.
            double distanceBetweenDots = menuVerticalLineLength/3f - widthOfDotHalf;

            // Taken from the slanted edge between corners 0 and 1, so it is a little more than the
            // button's 10-pixel width.
            double menuHorizontalLineLength = DistanceBetween(firstPoint.ToWindowsPoint(), secondPoint.ToWindowsPoint()) / 2;
            menuHorizontalLineLength -= widthOfDotHalf;


            var firstDotCenter = firstPointVector + edgeOfDotDistance*verticalMenuSideVector;
            var leftDotVector = firstDotCenter - distanceBetweenDots*verticalMenuSideVector;
            var rightDotVector = firstDotCenter + distanceBetweenDots*verticalMenuSideVector;

            // Subtracting the inward unit moves the dots outward from the tile edge into the
            // button.
            firstDotCenter = firstDotCenter - menuHorizontalLineLength*horizontalMenuSideVector;
            leftDotVector = leftDotVector - menuHorizontalLineLength * horizontalMenuSideVector;
            rightDotVector = rightDotVector - menuHorizontalLineLength * horizontalMenuSideVector;

            var leftDot = this.PointFromVector(leftDotVector);
            var centralDot = this.PointFromVector(firstDotCenter);
            var rightDot = this.PointFromVector(rightDotVector);

            // leftDot is the dot nearest the top of the button and rightDot the one nearest the
            // bottom.
            return new[]
            {
                leftDot,
                centralDot,
                rightDot
            };
        }
    }
}
