/*
 * Draws tiles, image layers and measurement annotations onto a GDI+ Graphics for the viewer, and
 * answers whether layers or field-of-view rectangles overlap the client area. Stage or layer
 * coordinates are turned into view pixels through the shared viewportTransform, and the results
 * feed Graphics calls. Each measurement drawing method saves the Graphics state before it rotates
 * or translates for its label, and restores it in a finally block. This keeps the caller's
 * transform and render settings intact even on early returns or exceptions. Pens and brushes are
 * created lazily in fields and rebuilt when the cursor or label color they were built from
 * changes.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.Pyramid;
using Maps.Common.Various;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.UI.Properties;
using Maps.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Numerics;
using Length = Rendario.Types.Length;
using Angle = Rendario.Types.Angle;
using Position = Rendario.Applications.SAL.Position;
using Log = Maps.UI.Properties.Log;

namespace Maps.UI.Views.ViewerControlComponents
{
    public partial class DrawingLayer : Rendario.Imaging.DisplayClient.InputOutputLayer, IDisposable
    {
        #region affine dev stuff
        /// <summary>
        /// Keeps the two points with the largest X seen so far and returns the one of them with the
        /// smaller Y, which is the upper one in y-down view coordinates. For the square
        /// (0,0),(10,0),(10,10),(0,10) it keeps (0,0),(10,0), then swaps in (10,10) for (0,0),
        /// ignores (0,10) and returns (10,0).
        /// </summary>
        private System.Drawing.PointF FindTopRightCornerOfSelectedTile(System.Drawing.PointF[] rect)
        {
            List<System.Drawing.PointF> rightMostCorners = new List<System.Drawing.PointF>();
            foreach (var item in rect)
            {
                //if we dont have enough points keep collecting points
                if (rightMostCorners.Count < 2)
                {
                    rightMostCorners.Add(item);
                }
                else
                {
                    // A point further right than either kept point replaces the lesser of the two,
                    // so the pair stays the two right-most points.
                    if (item.X > rightMostCorners[0].X || item.X > rightMostCorners[1].X)
                    {
                        // The larger-X point of the current pair survives and is paired with the
                        // new point.
                        var max = rightMostCorners[0].X < rightMostCorners[1].X ? rightMostCorners[1] : rightMostCorners[0];
                        rightMostCorners = new List<System.Drawing.PointF>() { max, item };
                    }
                }
            }
            // A smaller Y is higher on screen, so this picks the top of the two right-most points.
            return rightMostCorners[0].Y < rightMostCorners[1].Y ? rightMostCorners[0] : rightMostCorners[1];
        }

        /// <summary>
        /// The edge color depends only on whether the neighbouring tile is valid. Setting either
        /// color to Color.Transparent turns that kind of edge off entirely.
        /// </summary>
        private void DrawEdge(System.Drawing.PointF p1, System.Drawing.PointF p2, double finalOpacity, System.Drawing.Graphics gfx, int lineThickness, bool tileValid, bool neighborValid, out Color edgeColor)
        {
            if (neighborValid)
            {
                edgeColor = TileEdgeGoodToGood;
            }
            else
            {
                edgeColor = TileEdgeGoodToBad;
            }

            if (edgeColor != Color.Transparent)
            {
                // Opacity 0..1 becomes the alpha byte, e.g. 0.5 gives 127 after truncation.
                Color drawColor = Color.FromArgb((int)(finalOpacity * 255), edgeColor);
                gfx.DrawLine(new Pen(drawColor, lineThickness), p1, p2);
            }
        }
        #endregion

        //Euclidean distance between the two points
        private static double DistanceBetween(System.Windows.Point point1, System.Windows.Point point2)
        {
            var deltaX = point2.X - point1.X;
            var deltaY = point2.Y - point1.Y;
            return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        }



        /// <summary>
        /// Projects the layer's visible bounds into view pixels and defers to the point-array
        /// overload.
        /// </summary>
        public bool ViewContains(IVisibleLayer layer, System.Drawing.Rectangle client)
        {
            var pts = viewportTransform.LayerToView(layer, layer.GetVisibleBounds());
            return ViewContains(pts, client);
        }

        /// <summary>
        /// Same test for a field-of-view rectangle given in stage coordinates.
        /// </summary>
        public bool ViewContains(FovRectangle fovRect, System.Drawing.Rectangle client)
        {
            var pts = viewportTransform.StageToView(fovRect);
            return ViewContains(pts, client);
        }

        /// <summary>
        /// Unlike ViewContains, this needs full containment rather than just overlap.
        /// </summary>
        public bool ViewFullyContains(FovRectangle fovRect, System.Drawing.Rectangle client)
        {
            var pts = viewportTransform.StageToView(fovRect);
            return ViewFullyContains(pts.ToPointFArray(), client);
        }

        public bool ViewContains(System.Windows.Point[] points, System.Drawing.Rectangle client)
        {
            // Test the region defined by the points for containment with client rectangle
            var rect = new System.Windows.Point[]
            {
                new System.Windows.Point(client.Left, client.Top),
                new System.Windows.Point(client.Right, client.Top),
                new System.Windows.Point(client.Right, client.Bottom),
                new System.Windows.Point(client.Left, client.Bottom)
            };

            // allPointsAreSame is set to true as soon as any point differs from the first. It
            // therefore stays false only when every point is identical, or when there is a single
            // point.
            var firstPoint = points[0];
            var allPointsAreSame = false;
            for (int j = 1; j < points.Length; j++)
            {
                if (firstPoint != points[j])
                {
                    allPointsAreSame = true;
                    break;
                }
            }

            // Points that span an area are tested for polygon intersection with the client
            // rectangle. A degenerate region, with all points equal, is tested as one pixel
            // position instead.
            var isContainer = false;
            if (allPointsAreSame)
            {
                // Any overlap counts here, so a region only partly on screen still returns true.
                isContainer = Pyramid.Utilities.ArePolygonsIntersecting(rect, points);
            }
            else
            {
                // Coordinates are truncated to int, so a point at (-0.5, 3) tests as (0, 3).
                isContainer = client.Contains((int)firstPoint.X, (int)firstPoint.Y);
            }

            return isContainer;
        }

        public bool ViewFullyContains(System.Drawing.PointF[] points, System.Drawing.Rectangle client)
        {
            var tile = new Polygon(points);
            var viewRect = Polygon.FromRectangle(client);
            // Both argument orders are checked, so containment in either direction makes the
            // method return true.
            var tileIntersection = Geometry.IntersectionOf(tile, viewRect);
            var viewInscribesTile = Geometry.IntersectionOf(viewRect, tile) == Intersection.Containment;
            // if there's intersection and the tile contains the whole view, then the view is entirely within the tile
            return tileIntersection == Intersection.Containment || viewInscribesTile;
        }

        #region Layer Drawing
        /// <summary>
        /// Picks the tile outline (return value) and fill (out) colors from selection, queue,
        /// acquisition and registration state, checked in that priority order. Color.Empty means
        /// nothing is drawn for that part. ignoreSelected makes the tile's own selection flag count
        /// as false throughout.
        /// </summary>
        private Color GetOutlineColor(TileData tileData, bool hasAcquiredTiles, out Color fill, bool ignoreSelected = false)
        {
            fill = Color.Empty;
            Color stroke = Color.Empty;

            // Color the tile border based on the processing criteria
            if (tileData.IsSelected && !ignoreSelected)
            {
                // In single- or multi-tile selection mode a selected tile gets the same color for
                // stroke and fill, and no other state is considered.
                if (selectionModeToggle.SelectionMode == Maps.Plugins.Interfaces.Services.SelectionMode.SelectedTile ||
                    selectionModeToggle.SelectionMode == Maps.Plugins.Interfaces.Services.SelectionMode.MultiTile)
                {
                    stroke = TileStatusSelectedForAutoFunction;
                    fill =
                        TileStatusSelectedForAutoFunction; // this really means stroke and fill, but for now we just have one color for both
                    return stroke;
                }
            }

            // A queued tile always gets the queued stroke, but it is filled only when it has
            // already been acquired.
            if (tileData.Queued) // if there are queued tiles, highlight those
            {
                stroke = TileStatusQueued;
                if (tileData.Acquired)
                    fill = stroke; // show fill if it is acquired
            }
            else if (!tileData.Acquired)
            {
                if (tileData.IsSelected && !ignoreSelected) // highlight the selected (unacquired) tile on a tile layer
                {
                    stroke = TileStatusDisabled;
                    fill = TileStatusDisabled;
                }

                // With no acquired tiles at all, every unacquired tile of a selected layer gets a
                // faint fill, so the layer stays visible.
                if (!hasAcquiredTiles && tileData.TileLayer.IsSelected)
                    fill = TileStatusDisabled; // semi highlight everything in a selected tile layer since there are no acquired tiles
            }
            else if (tileData.Acquired)
            {
                // Registered acquired tiles get a stroke only when both the tile and its layer are
                // selected. Otherwise they return Color.Empty for both stroke and fill.
                if (tileData.RegistrationDetails.IsRegistered)
                {
                    if (tileData.IsSelected && tileData.TileLayer.IsSelected && !ignoreSelected)
                        stroke = TileStatusAlignedGood; // this one was used for registration
                }
                else
                {
                    // Acquired but unregistered tiles are outlined without a fill.
                    stroke = TileStatusAlignedNone;
                }
            }

            // Any case not matched above falls through with whatever stroke was set, possibly
            // Color.Empty.
            return stroke;
        }

        /// <summary>
        /// Paints the pyramid region sourceRect onto the four destination points. Exceptions are
        /// logged and swallowed, so one failing pyramid does not abort the rest of the frame.
        /// </summary>
        private void DrawImagePyramid(ImagePyramid pyramid, System.Windows.Point[] destPoints, Rectangle sourceRect, System.Drawing.Graphics gfx, ImageAttributes attributes, bool highQualityLowSpeed)
        {
            try
            {
                // Offline drawing turns the quality flag off.
                var quality = !OfflineDrawing;

                pyramid.Paint(sourceRect, destPoints.ToPointFArray(), gfx, attributes, quality, highQualityLowSpeed);
            }
            catch (Exception exception)
            {
                Log.Error("Error in viewer while drawing pyramid", exception);
            }
        }

        /// <summary>
        /// Draws an image layer only when visibility is ignored or the layer is aligned. A parent
        /// preview layer skips the dot-layer attempt and always draws the image.
        /// </summary>
        private void DrawImageLayer(System.Drawing.Graphics gfx, ImageLayer imageLayer, bool isParentPreviewLayer = false)
        {
            // TryDrawDotLayer is called only when this is not a preview parent. The image is drawn
            // when that call reports nothing was painted.
            if (IgnoreLayerVisibility || imageLayer.IsAligned)
            {
                //if we don't have a dot layer to paint
                if (isParentPreviewLayer || !TryDrawDotLayer(gfx, Color.Aquamarine, imageLayer))
                {
                    // DrawImage computes destination points already in view pixels, so the
                    // Graphics transform is cleared to identity to avoid transforming them twice.
                    // It is put back afterwards.
                    var origTransform = gfx.Transform;
                    gfx.Transform = new Matrix();
                    var fovRect = imageLayer.GetVisibleBounds();
                    DrawImage(gfx, imageLayer, fovRect);
                    gfx.Transform = origTransform;
                }
            }
        }

        /// <summary>
        /// Maps the layer's image onto the view quadrilateral of fovRect. When the image appears
        /// very small on screen, it substitutes a cached low-resolution copy and shrinks the source
        /// rectangle to match.
        /// </summary>
        private void DrawImage(System.Drawing.Graphics gfx, ImageLayer imageLayer, FovRectangle fovRect)
        {
            var origInterpolationMode = gfx.InterpolationMode;

            var imgToDraw = imageLayer.Image;

            // Destination points come from the stage-to-view mapping of the rectangle and are then
            // adjusted by the layer's own transform.
            var destPoints = viewportTransform.GetDestPoints(fovRect);
            viewportTransform.TransformForLayer(imageLayer).Transform(destPoints);
            try
            {
                var width = imageLayer.Image.Width;
                var height = imageLayer.Image.Height;
                var maxPxDimension = Math.Max(width, height);

                //the zoomed long dimension in pixels of the image in the long dimension
                //the image is zoomed when we magnify it.  If we zoom it so much that it can no longer fill its 
                //pixel on the display then further magnification is largely a waste of time.  This is because the
                //detail of the image is perfectly preserved in the pixel sampling and magnifcation will not add any
                //new information other than slowing things down...we could draw as a dot...but right now we just
                //use smaller images when we are highly magnified.
                var zoomedBiggerDimension =
                    (int)viewportTransform.StageToView((imageLayer.Image.Width >= imageLayer.Image.Height ? fovRect.Width.ToBaseType() : fovRect.Height.ToBaseType()).ToRendarioType());
                // The cached copy is used only when the image's long side is shown at no more than
                // maxSmallImageZoomedWidth pixels, and the full image has more pixels than that.
                // The size requested from the cache is the on-screen long-side length.
                if (
                    zoomedBiggerDimension <= maxSmallImageZoomedWidth
                    && maxPxDimension > zoomedBiggerDimension)
                {
                    //zoomed so small that it only covers one pixel on the device. We provide a technical optimization
                    //here by using the smallest image available for drawing
                    var tmpImg = smallImageCache.GetImage(imageLayer, zoomedBiggerDimension);
                    // When the cache returns null, the full-resolution image is drawn with the
                    // original source rectangle.
                    if (tmpImg != null)
                    {
                        //we found an image that matches, lets now draw that instead of the full res image
                        //because its less memory and faster.
                        var aspectRatio = (double)height / width;
                        // The source rectangle is rebuilt from the cached image's long side using
                        // the original aspect ratio. For a 1000x3000 original and a 96-pixel-high
                        // copy, the ratio is 3, giving 32x96. For 4000x2000 and a 64-pixel-wide
                        // copy, the ratio is 0.5, giving 64x32.
                        if (aspectRatio > 1)
                        {
                            height = tmpImg.Height;
                            width = (int)(height / aspectRatio);
                        }
                        else
                        {
                            width = tmpImg.Width;
                            height = (int)(width * aspectRatio);
                        }

                        // The 128-pixel threshold applies only on the substitution path. Larger
                        // on-screen sizes keep the caller's interpolation mode.
                        if (zoomedBiggerDimension < 128)
                            gfx.InterpolationMode = InterpolationMode.Bicubic;
                        //only if zoomed super tiny will we use cheesy interpolation
                        //otherwise do not change it from high quality interpolation                        
                        imgToDraw = tmpImg;
                    }
                }

                // Color adjustments are applied only when imageAttributes exists and
                // useImageAttributes is on.
                if (imageAttributes != null && useImageAttributes)
                {
                    gfx.DrawImage(imgToDraw, destPoints.ToPointFArray(), new Rectangle(0, 0, width, height), GraphicsUnit.Pixel, imageAttributes);
                }
                else
                {
                    gfx.DrawImage(imgToDraw, destPoints.ToPointFArray(), new Rectangle(0, 0, width, height), GraphicsUnit.Pixel);
                }
            }
            catch (Exception exception)
            {
                Log.Error("Error drawing image", exception);
            }
            finally
            {
                // Restored in finally, because the substitution path may have switched to bicubic.
                gfx.InterpolationMode = origInterpolationMode;
            }
        }

        /// <summary>
        /// Draws a three-point angle measurement in view space: crosses at the points, segments A-B
        /// and B-C, an arc at vertex B, and the angle in degrees as a label. Missing later points
        /// end the drawing early, so a measurement still being placed shows only what exists.
        /// </summary>
        private void DrawAngleMeasure(AngleMeasureDefinition angleMeasureDefinition, Color color, double opacity, bool isSelected, bool isActive, System.Drawing.Graphics gfx, System.Drawing.Font measureFont)
        {
            // Label background alpha is opacity times 128, e.g. 1.0 gives 128 and 0.5 gives 64.
            // Line and text alpha is opacity times 255.
            Brush measureBackgroundBrush = new SolidBrush(Color.FromArgb((int)(opacity * 128), MeasurementToolBackgroundColor));
            Pen p = new Pen(System.Drawing.Color.FromArgb((int)(opacity * 255), color));
            // The saved state includes the transform, smoothing mode and text rendering hint. It
            // is restored in finally, so the early returns below leave no rotation or render
            // settings behind.
            var state = gfx.Save();
            var origSmoothingMode = gfx.SmoothingMode;
            var origRenderingHint = gfx.TextRenderingHint;

            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            try
            {
                // Each point is converted only when all earlier points exist. B without A, or C
                // without B, is never shown.
                System.Windows.Point? PointA_stage = null, PointB_stage = null, PointC_stage = null;

                if (angleMeasureDefinition.PointA != null)
                {
                    var position = new Position(angleMeasureDefinition.PointA.X, angleMeasureDefinition.PointA.Y, null, null, null);
                    PointA_stage = viewportTransform.StageToView(position);
                    if (angleMeasureDefinition.PointB != null)
                    {
                        position = new Position(angleMeasureDefinition.PointB.X, angleMeasureDefinition.PointB.Y, null, null, null);
                        PointB_stage = viewportTransform.StageToView(position);
                        if (angleMeasureDefinition.PointC != null)
                        {
                            position = new Position(angleMeasureDefinition.PointC.X, angleMeasureDefinition.PointC.Y, null, null, null);
                            PointC_stage = viewportTransform.StageToView(position);
                        }
                    }
                }
                else
                    return;

                // A is non-null at this point, so Value cannot throw.
                System.Windows.Point PointA_view = PointA_stage.Value;
                DrawEndCross(gfx, PointA_view, p);
                if (!PointB_stage.HasValue)
                    return;
                System.Windows.Point PointB_view = PointB_stage.Value;

                if (!PointA_view.Equals(PointB_view))
                {
                    gfx.DrawLine(p, PointA_view.ToPointF(), PointB_view.ToPointF());
                    DrawEndCross(gfx, PointB_view, p);
                }

                if (!PointC_stage.HasValue)
                    return;
                System.Windows.Point PointC_view = PointC_stage.Value;

                if (!PointB_view.Equals(PointC_view))
                {
                    gfx.DrawLine(p, PointB_view.ToPointF(), PointC_view.ToPointF());
                    DrawEndCross(gfx, PointC_view, p);
                }

                // The arc and label need B and C to be distinct view points.
                if (PointB_view == PointC_view)
                    return;

                // A selected measurement gets a light label background; an active one also gets
                // 16-pixel circles around each point.
                if (isSelected)
                {
                    System.Drawing.Color selectedLineColor = System.Drawing.Color.FromArgb(160, 250, 250, 250);
                    Pen pp = new Pen(selectedLineColor, 2f);
                    if (isActive)
                    {
                        gfx.DrawEllipse(pp, (Convert.ToSingle(PointA_view.X) - 8f), (Convert.ToSingle(PointA_view.Y) - 8f), 16f, 16f);
                        gfx.DrawEllipse(pp, (Convert.ToSingle(PointB_view.X) - 8f), (Convert.ToSingle(PointB_view.Y) - 8f), 16f, 16f);
                        gfx.DrawEllipse(pp, (Convert.ToSingle(PointC_view.X) - 8f), (Convert.ToSingle(PointC_view.Y) - 8f), 16f, 16f);
                    }
                    measureBackgroundBrush = new SolidBrush(Color.FromArgb((int)(opacity * 128), selectedLineColor));
                }

                // The label shows the magnitude, while the signed value sets the arc's sweep
                // direction.
                Angle measuredAngle = angleMeasureDefinition.BMeasuredAngle;
                Angle angle = new Angle(Math.Abs(measuredAngle.GetValue(AngleUnit.Degrees)), AngleUnit.Degrees);
                // Arc diameter is the shortest of the two arm lengths in view pixels and
                // angleArcDistance, so the arc never reaches past either arm's end.
                int arcDist = Math.Min(Math.Min(Convert.ToInt32(viewportTransform.StageToView(angleMeasureDefinition.RulerAB.Distance)), Convert.ToInt32(viewportTransform.StageToView(angleMeasureDefinition.RulerBC.Distance))), angleArcDistance);
                // The arc's bounding box is centered on B. arcDist is an int, so halving
                // truncates: a diameter of 41 gives an offset of 20.
                System.Windows.Point arcPos = new System.Windows.Point(PointB_view.X - arcDist / 2, PointB_view.Y - arcDist / 2);
                double sweepAngle = measuredAngle.GetValue(AngleUnit.Degrees);
                // Vector.AngleBetween returns signed degrees from the +X axis to the B-to-C
                // direction. In y-down view space this matches GDI+'s clockwise arc angles, so the
                // arc starts along B-C.
                double arcStartAngle = Convert.ToDouble(System.Windows.Vector.AngleBetween(new System.Windows.Vector(1.0, 0.0), new System.Windows.Vector(PointC_view.X - PointB_view.X, PointC_view.Y - PointB_view.Y)));
                // The sweep is the signed measured angle, which is expected to carry the arc from
                // arm B-C round to arm B-A.
                gfx.DrawArc(p, Convert.ToSingle(arcPos.X), Convert.ToSingle(arcPos.Y), Convert.ToSingle(arcDist), Convert.ToSingle(arcDist), Convert.ToSingle(arcStartAngle), Convert.ToSingle(sweepAngle));

                // F2 gives two decimals, e.g. 45.00.
                string measureText = angle.ToString("F2");
                SizeF measureTextSize = gfx.MeasureString(measureText, measureFont);

                RectangleF measureBorder = new RectangleF() { X = 0, Y = 0 };
                float surfAngle = 0;
                surfAngle = Convert.ToSingle(arcStartAngle);
                // With a positive sweep and a start angle strictly between -180 and 180, the label
                // is aligned to arm B-A instead of B-C. At exactly 180 it stays on B-C.
                if (sweepAngle > 0)
                {
                    if ((arcStartAngle > -180 && arcStartAngle <= 0) || (arcStartAngle > 0 && arcStartAngle < 180))
                        surfAngle = Convert.ToSingle(System.Windows.Vector.AngleBetween(new System.Windows.Vector(1.0, 0.0), new System.Windows.Vector(PointA_view.X - PointB_view.X, PointA_view.Y - PointB_view.Y)));
                }
                // Angles past ±90 would put text upside down. The text is turned a further 180
                // degrees and its box shifted by its full size, so it reads upright and sits on
                // the same side of the vertex.
                if (surfAngle > 90 || surfAngle <= -90)
                {
                    gfx.RotateTransform(180 + surfAngle);
                    measureBorder.X = -measureTextSize.Width;
                    measureBorder.Y = -measureTextSize.Height;
                }
                else
                {
                    gfx.RotateTransform(surfAngle);
                }

                // Rotation comes first and this translation is appended, so the text is rotated
                // about the origin and then moved to vertex B.
                gfx.TranslateTransform(Convert.ToInt32(PointB_view.X), Convert.ToInt32(PointB_view.Y), MatrixOrder.Append);
                gfx.FillRectangle(measureBackgroundBrush, measureBorder.X, measureBorder.Y, measureTextSize.Width, measureTextSize.Height);
                gfx.DrawString(measureText, measureFont, p.Brush, measureBorder.X, measureBorder.Y);
                gfx.TextRenderingHint = origRenderingHint;
                gfx.SmoothingMode = origSmoothingMode;
            }
            finally
            {
                // This also undoes the selected-state brush's effect on nothing lasting, since
                // only Graphics state is saved.
                gfx.Restore(state);
            }
        }

        /// <summary>
        /// Draws a two-point ruler: the segment, end crosses, optional selection circles, and the
        /// distance as a label centered on the midpoint and turned along the line.
        /// </summary>
        private void DrawRuler(RulerDefinition ruler, Color color, double opacity, bool isSelected, bool isActive, System.Drawing.Graphics gfx, System.Drawing.Font rulerFont)
        {
            Brush distanceBackgroundBrush = new SolidBrush(Color.FromArgb((int)(opacity * 128), MeasurementToolBackgroundColor));
            Pen p = new Pen(System.Drawing.Color.FromArgb((int)(opacity * 255), color));
            var state = gfx.Save();

            try
            {
                var posStageA = new Position(ruler.PointA.X, ruler.PointA.Y, null, null, null);
                var posStageB = new Position(ruler.PointB.X, ruler.PointB.Y, null, null, null);
                System.Windows.Point PointA_view = viewportTransform.StageToView(posStageA);
                System.Windows.Point PointB_view = viewportTransform.StageToView(posStageB);
                // Atan of dy/dx keeps the angle within -90..90, so the label never appears upside
                // down. A vertical line gives an infinite slope and rotates by ±90. Coincident
                // points give 0/0, which is NaN, and leave the label unrotated.
                double angle = Math.Atan((PointB_view.Y - PointA_view.Y) / (PointB_view.X - PointA_view.X)) * 180 / Math.PI;

                //constants used for all DrawLine calls below
                const SmoothingMode lineSmoothingMode = SmoothingMode.HighQuality;
                const TextRenderingHint lineRenderingHint = TextRenderingHint.ClearTypeGridFit;

                var origSmoothingMode = gfx.SmoothingMode;
                var origRenderingHint = gfx.TextRenderingHint;

                gfx.SmoothingMode = lineSmoothingMode;
                gfx.TextRenderingHint = lineRenderingHint;

                // When the ends coincide only B's cross is drawn, avoiding a zero-length line and
                // a duplicate cross.
                if (!PointA_view.Equals(PointB_view))
                {
                    gfx.DrawLine(p, PointA_view.ToPointF(), PointB_view.ToPointF());
                    DrawEndCross(gfx, PointA_view, p);
                }

                DrawEndCross(gfx, PointB_view, p);

                if (isSelected)
                {
                    System.Drawing.Color selectedLineColor = System.Drawing.Color.FromArgb(160, 250, 250, 250);

                    if (isActive)
                    {
                        Pen pp = new Pen(selectedLineColor, 2f);
                        gfx.DrawEllipse(pp, Convert.ToSingle(PointA_view.X) - 8f, Convert.ToSingle(PointA_view.Y) - 8f, 16f, 16f);
                        gfx.DrawEllipse(pp, Convert.ToSingle(PointB_view.X) - 8f, Convert.ToSingle(PointB_view.Y) - 8f, 16f, 16f);
                    }
                    distanceBackgroundBrush = new SolidBrush(System.Drawing.Color.FromArgb((int)(opacity * 128), selectedLineColor));
                }

                string distanceString = ruler.Distance.ToString("F2");
                SizeF distanceStringSize = gfx.MeasureString(distanceString, rulerFont);

                // Skipping rotation on NaN keeps the transform valid when both ends map to the
                // same pixel.
                if (!double.IsNaN(angle))
                {
                    gfx.RotateTransform((float)angle);
                }

                // Rotation is applied first, then the appended translation to the midpoint. The
                // box spans from minus half its width to plus half, and sits just on one side of
                // the line.
                gfx.TranslateTransform(Convert.ToInt32((PointA_view.X + PointB_view.X) / 2), Convert.ToInt32((PointA_view.Y + PointB_view.Y) / 2), MatrixOrder.Append);
                gfx.FillRectangle(distanceBackgroundBrush, -Convert.ToInt32(distanceStringSize.Width / 2), 0, distanceStringSize.Width, distanceStringSize.Height);
                gfx.DrawString(distanceString, rulerFont, p.Brush, -Convert.ToInt32(distanceStringSize.Width / 2), 0);

                gfx.TextRenderingHint = origRenderingHint;
                gfx.SmoothingMode = origSmoothingMode;
            }
            finally
            {
                // Restoring here removes the label rotation and translation and restores the
                // render settings, even when drawing throws.
                gfx.Restore(state);
            }
        }

        /// <summary>
        /// Draws a named line: the segment, round handles when active, and its name centered at the
        /// midpoint along the line when annotations are enabled.
        /// </summary>
        private void DrawLine(LineDefinition line, double opacity, bool isSelected, bool isActive, System.Drawing.Graphics gfx, System.Drawing.Font rulerFont, MeasurementLayer layer = null)
        {
            Color lineColor = line.Color;
            // Selection overrides the line's own color with the selection outline color and forces
            // full opacity.
            if (isSelected)
            {
                lineColor = selectedLayerOutlineColor;
                opacity = 1.0;
            }
            Brush nameBackgroundBrush = new SolidBrush(System.Drawing.Color.FromArgb((int)(opacity * 192), lineColor));
            Pen p = new Pen(System.Drawing.Color.FromArgb((int)(opacity * 255), lineColor));
            var state = gfx.Save();

            try
            {
                var posStageA = new Position(line.PointA.X, line.PointA.Y, null, null, null);
                var posStageB = new Position(line.PointB.X, line.PointB.Y, null, null, null);
                System.Windows.Point PointA_view = viewportTransform.StageToView(posStageA);
                System.Windows.Point PointB_view = viewportTransform.StageToView(posStageB);
                // Same rotation rule as DrawRuler: the angle stays within -90..90, and coincident
                // points yield NaN and no rotation.
                double angle = Math.Atan((PointB_view.Y - PointA_view.Y) / (PointB_view.X - PointA_view.X)) * 180 / Math.PI;

                //constants used for all DrawLine calls below
                const SmoothingMode lineSmoothingMode = SmoothingMode.HighQuality;
                const TextRenderingHint lineRenderingHint = TextRenderingHint.ClearTypeGridFit;

                var origSmoothingMode = gfx.SmoothingMode;
                var origRenderingHint = gfx.TextRenderingHint;

                gfx.SmoothingMode = lineSmoothingMode;
                gfx.TextRenderingHint = lineRenderingHint;
                if (!PointA_view.Equals(PointB_view))
                {
                    gfx.DrawLine(p, PointA_view.ToPointF(), PointB_view.ToPointF());
                }

                // Handles are 7.5-pixel white dots outlined in the selection color, centered on
                // each end.
                if (isActive)
                {
                    SolidBrush handleBrush = new SolidBrush(System.Drawing.Color.White);

                    var width = 7.5f;
                    var height = 7.5f;

                    foreach (var pt in new[] { PointA_view, PointB_view })
                    {
                        gfx.FillEllipse(handleBrush, Convert.ToSingle(pt.X) - width / 2f, Convert.ToSingle(pt.Y) - height / 2f, width, height);
                        gfx.DrawEllipse(new Pen(selectedLayerOutlineColor), Convert.ToSingle(pt.X) - width / 2f, Convert.ToSingle(pt.Y) - height / 2f, width, height);
                    }
                }

                // The name label needs annotations shown, annotations not globally hidden, and a
                // non-empty name.
                if (showLayerAnnotations && !hideAllAnnotations && !string.IsNullOrEmpty(line.Name))
                {
                    SizeF nameSize = gfx.MeasureString(line.Name, rulerFont);

                    if (!double.IsNaN(angle))
                    {
                        gfx.RotateTransform((float)angle);
                    }

                    gfx.TranslateTransform(Convert.ToInt32((PointA_view.X + PointB_view.X) / 2), Convert.ToInt32((PointA_view.Y + PointB_view.Y) / 2), MatrixOrder.Append);
                    gfx.FillRectangle(nameBackgroundBrush, -Convert.ToInt32(nameSize.Width / 2), 0, nameSize.Width, nameSize.Height);
                    gfx.DrawString(line.Name, rulerFont, layerCaptionBrush, -Convert.ToInt32(nameSize.Width / 2), 0);
                }

                gfx.TextRenderingHint = origRenderingHint;
                gfx.SmoothingMode = origSmoothingMode;
            }
            finally
            {
                gfx.Restore(state);
            }
        }

        /// <summary>
        /// Connects consecutive stage points with newTilesPen, so n points give n-1 segments and
        /// fewer than two give none.
        /// </summary>
        private void DrawFreeHandPoints(List<PointLength> points, System.Drawing.Graphics gfx)
        {
            System.Drawing.Drawing2D.GraphicsState state = gfx.Save();

            try
            {
                // Each point is converted to view space twice, once as the end of one segment and
                // once as the start of the next.
                if (points.Count > 1)
                {
                    for (int i = 0; i < points.Count - 1; i++)
                    {
                        PointF a = viewportTransform.StageToView(points[i]).ToPointF();
                        PointF b = viewportTransform.StageToView(points[i + 1]).ToPointF();
                        gfx.DrawLine(newTilesPen, a.X, a.Y, b.X, b.Y);
                    }
                }
            }
            finally
            {
                gfx.Restore(state);
            }
        }

        /// <summary>
        /// Draws a plus sign whose arms reach RulerEndPointSize pixels on each side of the point.
        /// </summary>
        private static void DrawEndCross(System.Drawing.Graphics gfx, System.Windows.Point pt, Pen pen)
        {
            gfx.DrawLine(pen, Convert.ToSingle(pt.X) - RulerEndPointSize, Convert.ToSingle(pt.Y), Convert.ToSingle(pt.X) + RulerEndPointSize, Convert.ToSingle(pt.Y));
            gfx.DrawLine(pen, Convert.ToSingle(pt.X), Convert.ToSingle(pt.Y) - RulerEndPointSize, Convert.ToSingle(pt.X), Convert.ToSingle(pt.Y) + RulerEndPointSize);
        }

        /// <summary>
        /// Nothing is drawn when distance is null. Otherwise a circle of diameter wdMarkerSize is
        /// centered on the point, with the label centered horizontally just below it.
        /// </summary>
        private void DrawWorkingDistancePosition(Graphics graphics, Length distance, System.Drawing.PointF point, string label)
        {
            if (distance != null)
            {
                graphics.DrawEllipse(wdMarkerPen, point.X - wdMarkerSize / 2, point.Y - wdMarkerSize / 2, wdMarkerSize, wdMarkerSize);

                var textDimensions = graphics.MeasureString(label, GlobalAnnotationFont);
                // Horizontal centering subtracts half the measured text width. The top of the text
                // starts at the circle's bottom edge.
                graphics.DrawString(label, GlobalAnnotationFont, wdLabelBrush, point.X - textDimensions.Width / 2, point.Y + wdMarkerSize / 2);
            }
        }

        /// <summary>
        /// Rounds the FOV width to three decimals after scaling by a power of ten, then formats it
        /// as a Length with G3.
        /// </summary>
        public static string FormatFOVIntoString(Rendario.Applications.Perseus.Base.Types.FovRectangle fov)
        {
            if (fov != null)
            {
                int digitsAfterDecimal = 3;
                var rectangleWidthMeters = fov.Width.Meters;
                // The cast truncates log10 toward zero. For 0.000123456 m, log10 is -3.9, so
                // toBound is 1000; 0.123456 rounds to 0.123 and scales back to 0.000123. For
                // 123.456 m, log10 is 2.09, so toBound is 0.01; 1.23456 rounds to 1.235, giving
                // 123.5.
                double toBound = Math.Pow(10, -(int)Math.Log10(rectangleWidthMeters));
                return new Length(Math.Round(rectangleWidthMeters * toBound, digitsAfterDecimal) / toBound).ToString("G3");
            }

            // A null rectangle yields an empty string rather than an exception.
            return "";
        }

        /// <summary>
        /// Built once on first use as a yellow dashed pen: 4 units on, 2 off. Unlike the pens
        /// below, it is never rebuilt.
        /// </summary>
        private Pen AreaSelectionPen
        {
            get
            {
                if (areaSelectionPen == null)
                {
                    areaSelectionPen = new Pen(Color.Yellow);
                    areaSelectionPen.DashPattern = new float[] { 4f, 2f };
                }
                return areaSelectionPen;
            }
        }

        /// <summary>
        /// The cached brush has alpha 128, so it is checked against CursorColor with CompareRGB and
        /// rebuilt only when the color channels differ.
        /// </summary>
        private Brush FovTextBgBrush
        {
            get
            {
                if (fovTextBgBrush == null || !CompareRGB(fovTextBgBrush.Color, CursorColor))
                {
                    fovTextBgBrush = new SolidBrush(Color.FromArgb(128, CursorColor));
                }
                return fovTextBgBrush;
            }
        }

        /// <summary>
        /// Rebuilt whenever CursorColor changes, so the stage marker follows the current cursor
        /// color.
        /// </summary>
        private Pen StagePositionPen
        {
            get
            {
                if (stagePositionPen == null || !CompareRGB(stagePositionPen.Color, CursorColor))
                {
                    stagePositionPen = new Pen(CursorColor, ZeroPenWidth);
                }
                return stagePositionPen;
            }
        }

        /// <summary>
        /// The same cursor color as StagePositionPen, but with a custom 5-on, 5-off dash pattern to
        /// mark an invalid position.
        /// </summary>
        private Pen StagePositionInvalidPen
        {
            get
            {
                if (stagePositionInvalidPen == null || !CompareRGB(stagePositionInvalidPen.Color, CursorColor))
                {
                    // The dash pattern must be assigned after DashStyle is set to Custom on the
                    // new pen.
                    float[] pattern = { 5f, 5f };
                    stagePositionInvalidPen = new Pen(CursorColor, ZeroPenWidth);
                    stagePositionInvalidPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
                    stagePositionInvalidPen.DashPattern = pattern;
                }
                return stagePositionInvalidPen;
            }
        }

        /// <summary>
        /// Built identically to StagePositionPen, but cached in its own field.
        /// </summary>
        private Pen StagePositionDisabledPen
        {
            get
            {
                if (stagePositionDisabledPen == null || !CompareRGB(stagePositionDisabledPen.Color, CursorColor))
                {
                    stagePositionDisabledPen = new Pen(CursorColor, ZeroPenWidth);
                }
                return stagePositionDisabledPen;
            }
        }

        /// <summary>
        /// Label colors come from the FOV descriptor and fall back to CursorColor when it gives
        /// none. Background alpha is fixed at 128.
        /// </summary>
        private Brush LabelBackgroundBrush
        {
            get
            {
                // The fallback is resolved on every access, so a change to the descriptor or
                // cursor color rebuilds the brush on the next draw.
                var color = this.FovDescriptor.LabelBackgroundColor ?? CursorColor;
                if (labelBackgroundBrush == null || !CompareRGB(labelBackgroundBrush.Color, color))
                {
                    labelBackgroundBrush = new SolidBrush(Color.FromArgb(128, color));
                }
                return labelBackgroundBrush;
            }
        }

        private Pen LabelBackgroundEdgePen
        {
            get
            {
                var color = this.FovDescriptor.LabelBackgroundColor ?? CursorColor;
                if (labelBackgroundEdgePen == null || !CompareRGB(labelBackgroundEdgePen.Color, color))
                {
                    labelBackgroundEdgePen = new Pen(Color.FromArgb(255, color));
                }
                return labelBackgroundEdgePen;
            }
        }

        #endregion
    }
}
