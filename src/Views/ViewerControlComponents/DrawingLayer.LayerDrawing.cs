/*
 * Renders a tree of layers into a GDI+ Graphics and draws the overlays that sit on top of it.
 * DrawLayer walks the tree recursively, multiplies opacity down from parent to child, loads the
 * shared imageAttributes color matrix, and sends each layer to a drawing method for its kind:
 * image pyramids, tiles, annotations, measurements or holders. DrawOverlappedOutlineSelection
 * separately outlines the selected layers and adds drag handles for the active one.
 * DrawRotationControl paints a corner badge that shows the viewer rotation. The type-specific
 * drawers read state that DrawLayer and the fields set, such as imageAttributes, viewportTransform
 * and the hide and offline flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project.VectorGraphics;
using Rendario.Imaging.DisplayClient;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Various;
using Maps.Common.Pyramid;
using Maps.Common;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.Extensions;

namespace Maps.UI.Views.ViewerControlComponents
{
    /// <summary>
    /// Contains the logic and appropriate references for drawing a Stage in a Viewer
    /// </summary>
    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        /// <summary>
        /// Draws one layer and then its children in a depth-first pass. Opacity accumulates along
        /// the path: with parentOpacity 0.5 and layer.Opacity 0.8 the layer draws at 0.4, and 0.4
        /// becomes the parentOpacity of each child. Passing false for drawImages or drawAnnotations
        /// limits the pass to one family of layer kinds.
        /// </summary>
        private void DrawLayer(ILayer layer, Graphics gfx, Rectangle client, Rectangle dirty,
                double parentOpacity = 1.0, bool highQualityLowSpeed = true, bool drawAnnotations = true, bool drawImages = true,
                bool isParentPreviewLayer = false)
        {
            // A layer on the ignore list is not drawn itself and its children are not reached by
            // the normal recursion. Its PaintOverChildren children and its fiducial places are
            // still drawn.
            bool ignoreLayer = LayerIgnoreList != null && LayerIgnoreList.Contains(layer);
            // When IgnoreLayerVisibility is set, every layer counts as visible. Otherwise the
            // layer must be visible, have opacity above zero, and have a visible parent.
            bool isLayerVisible = (IgnoreLayerVisibility ||
                (layer.Visible && layer.Opacity > 0 && layer.ParentVisible));

            // finalOpacity stays 1.0 when the layer is skipped or when IgnoreLayerVisibility is
            // set. That value then reaches the children as their parentOpacity.
            double finalOpacity = 1.0;
            bool hasDrawnLayerChildren = false;
            // For PaintOverChildren layers the children are drawn first, so this layer paints over
            // them. They are drawn whatever this layer's visibility or ignore status is, and at
            // opacity 1.0 because finalOpacity has not yet been computed. The flag stops the
            // second child pass further down.
            if (layer is VisibleLayerBase && ((VisibleLayerBase)layer).PaintOverChildren)
            {
                // ToList iterates over a copy, so a change to Layers during drawing cannot break
                // this enumeration.
                foreach (var childLayer in ((VisibleLayerBase)layer).Layers.ToList())
                {
                    DrawLayer(childLayer, gfx, client, dirty, finalOpacity, highQualityLowSpeed, drawAnnotations, drawImages, false);
                }
                hasDrawnLayerChildren = true;
            }

            if (!ignoreLayer && isLayerVisible)
            {
                // draw
                if (!IgnoreLayerVisibility)
                {
                    // Multiplies the inherited opacity by this layer's own, for example 1.0 × 0.6
                    // = 0.6 for a top-level layer.
                    finalOpacity = parentOpacity * layer.Opacity;
                }
                // this sets the opacity of the whole image
                // value of 0 = full transparency, 1 = completely opaque
                float opacity = Convert.ToSingle(finalOpacity);
                // The diagonal entries scale red, green, blue and alpha by the same factor, and
                // Matrix44 keeps its identity value. At opacity 0.4 every channel of a pixel is
                // multiplied by 0.4.
                ColorMatrix colorMatrix = new ColorMatrix { Matrix33 = opacity, Matrix00 = opacity, Matrix11 = opacity, Matrix22 = opacity };
                // Shared flag read by other drawing code. It is true only when the layer is drawn
                // below full opacity.
                useImageAttributes = opacity < 1;
                // Layers that are not IVisibleLayer skip the view-containment test. Visible layers
                // are drawn only when ViewContains reports them inside the client rectangle.
                if (!(layer is IVisibleLayer) || ViewContains(layer as IVisibleLayer, client))
                {
                    // imageAttributes is one shared instance, so it is cleared and reloaded for
                    // each layer. Without this, the matrix of the previously drawn layer would be
                    // applied.
                    imageAttributes.ClearRemapTable(ColorAdjustType.Bitmap);
                    imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                    // This is an else-if chain, so only the first matching branch draws. A layer
                    // that matches several of these types is drawn by the earliest check.
                    if ((layer is LargeImageLayer) && drawImages)
                    {
                        DrawImagePyramidLayer(gfx, layer as LargeImageLayer, finalOpacity, client, dirty, highQualityLowSpeed, isParentPreviewLayer);
                    }
                    else if ((layer is ImageLayer) && drawImages)
                    {
                        DrawImageLayer(gfx, layer as ImageLayer, isParentPreviewLayer);
                    }
                    else if (layer is ImagePyramidLayer && drawImages)
                    {
                        DrawImagePyramidLayer(gfx, layer as ImagePyramidLayer, finalOpacity, client, dirty, highQualityLowSpeed, isParentPreviewLayer);
                    }
                    else if ((layer is TileLayer) && drawImages)
                    {
                        DrawTileLayer(gfx, layer as TileLayer, finalOpacity, client, dirty, highQualityLowSpeed);
                    }
                    else if (((layer is AnnotationLayer) && !hideAllAnnotations) && drawAnnotations)
                    {
                        DrawAnnotationLayer(gfx, layer as AnnotationLayer, finalOpacity, client, dirty);
                    }
                    else if (((layer is MeasurementLayer) && !hideAllAnnotations) && drawAnnotations)
                    {
                        DrawMeasurementLayer(gfx, layer as MeasurementLayer, finalOpacity);
                    }
                    else if ((layer is HolderOutlineLayer) && drawImages)
                    {
                        DrawHolder(gfx, layer as HolderOutlineLayer, finalOpacity, client, dirty);
                    }
                    else if (((layer is HolderFiducialLayer) && !hideAllAnnotations) && drawImages)
                    {
                        DrawHolderFiducial(gfx, layer as HolderFiducialLayer, finalOpacity, client, dirty, highQualityLowSpeed);
                    }
                }
            }

            // Runs for every HolderOutlineLayer, whether or not it is visible, ignored, or
            // drawImages is set.
            if (layer is HolderOutlineLayer)
            {
                DrawFiducialPlaces(gfx, layer as HolderOutlineLayer, client, dirty);
            }

            // Children are not drawn through this path in the mini viewer, or when the layer is
            // hidden or ignored. A hidden group therefore hides its whole subtree, except for
            // PaintOverChildren children, which were already drawn above.
            if (!ignoreLayer && isLayerVisible && !IsMiniViewer)
            {
                // HolderFiducialLayer groups never recurse here, and PaintOverChildren groups have
                // already drawn their children.
                if (!hasDrawnLayerChildren && (layer is ILayerGroup) && !(layer is HolderFiducialLayer))
                {
                    ILayerGroup layerGroup = (ILayerGroup)layer;
                    foreach (var childLayer in layerGroup.Layers.ToList())
                    {
                        // The last argument is true only for direct children of a PreviewLayer.
                        // DrawImagePyramidLayer then skips the dot form and draws the title after
                        // the image.
                        DrawLayer(childLayer, gfx, client, dirty, finalOpacity, highQualityLowSpeed, drawAnnotations, drawImages, (layerGroup is PreviewLayer));
                    }
                }
            }
        }

        /// <summary>
        /// Collects visible, selected IVisibleLayer instances from layers inside visible groups.
        /// For annotation, tile and image pyramid layers among them, it draws a translucent
        /// outline, adds a rotation lollipop for layers that can rotate, and adds resize handles or
        /// a center crosshair for the active layer. Nothing is drawn while HideAllAnnotations is
        /// set.
        /// </summary>
        private void DrawOverlappedOutlineSelection(Graphics gfx)
        {
            if (!HideAllAnnotations)
            {
                // Filled in the order AllLayers yields, so outlines overlap in that order.
                List<Rendario.Applications.Perseus.Project.IVisibleLayer> orderedLayers = new List<Rendario.Applications.Perseus.Project.IVisibleLayer>();
                foreach (Rendario.Applications.Perseus.Project.IVisibleLayer visibleLayer in
                        ProjectData.AllLayers(group => { return group.Visible; })
                            .OfType<Rendario.Applications.Perseus.Project.IVisibleLayer>()
                            .Where(w => w.Visible && w.IsSelected))
                {
                    orderedLayers.Add(visibleLayer);
                }
                foreach (Rendario.Applications.Perseus.Project.IVisibleLayer visibleLayer in
                        orderedLayers.Where(w => w is Rendario.Applications.Perseus.Project.AnnotationLayer ||
                            w is Rendario.Applications.Perseus.Project.TileLayer || w is Rendario.Applications.Perseus.Project.ImagePyramidLayer))
                {
                    // Converts the layer's bounds from layer space into view coordinates, giving
                    // the polygon to stroke.
                    System.Windows.Point[] outline = viewportTransform.LayerToView(visibleLayer, visibleLayer.GetVisibleBounds());
                    if (visibleLayer is Rendario.Applications.Perseus.Project.IRotatableLayer && ((Rendario.Applications.Perseus.Project.IRotatableLayer)visibleLayer).CanRotate)
                    {
                        DrawLayerLollipop(gfx, visibleLayer);
                    }
                    Pen overlappedOutlineSelection = GetOverlappedOutlineSelection(visibleLayer);
                    gfx.DrawPolygon(overlappedOutlineSelection, outline.ToPointFArray());
                    if (visibleLayer == ActiveLayer && visibleLayer is IDragLayer)
                    {
                        if (((IDragLayer)visibleLayer).CanResize)
                        {
                            // Resizable tile layers get drag points only when not offline. Other
                            // resizable layers always get them.
                            if (!(visibleLayer is TileLayer)
                                || !IsOffline
                                )
                            {
                                TryDrawDragPoints(gfx, visibleLayer as IDragLayer);
                            }
                        }
                        else if (visibleLayer is AnnotationLayer)
                        {
                            // A non-resizable annotation layer has no drag points, so it is
                            // offered a crosshair handle instead, when ShowCenterCrosshairs is on.
                            AnnotationLayer annotationLayer = visibleLayer as AnnotationLayer;
                            if (annotationLayer.ShowCenterCrosshairs)
                            {
                                TryDrawAnnotationCrosshairDrag(gfx, annotationLayer);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the outline pen with alpha 90 out of 255 over the chosen color. Tile layers take
        /// their color from GetTileSetOutlineColor and all other layers use the selection color.
        /// The width is 4 px, or 2 px for annotations.
        /// </summary>
        private Pen GetOverlappedOutlineSelection(IVisibleLayer selectedLayer)
        {
            Color color = selectedLayerOutlineColor;
            if (selectedLayer is Rendario.Applications.Perseus.Project.TileLayer)
            {
                color = GetTileSetOutlineColor(selectedLayer as Rendario.Applications.Perseus.Project.TileLayer);
            }
            Pen pen = new Pen(Color.FromArgb(90, color));
            pen.Width = 4;
            if (selectedLayer is Rendario.Applications.Perseus.Project.AnnotationLayer)
            {
                pen.Width = 2;
            }
            return pen;
        }

        /// <summary>
        /// First tries to draw the layer as a dot with its title, which TryDrawDotLayer decides;
        /// preview children skip this step. If no dot is drawn, it looks up the pyramid by the
        /// layer Guid and maps its outline into view space. It draws the image only when at least
        /// one channel is visible, then outlines the layer if it is selected. Nothing is drawn when
        /// there is no provider or no pyramid.
        /// </summary>
        private void DrawImagePyramidLayer(Graphics gfx, Rendario.Applications.Perseus.Project.IMultiChannelVisibleLayer pyramidLayer,
            double finalOpacity, Rectangle client, Rectangle dirty, bool highQualityLowSpeed, bool isParentPreviewLayer)
        {
            // Cyan marks a selected layer and Aquamarine an unselected one, for the dot and the
            // title.
            Color layerColor = pyramidLayer.IsSelected ? Color.Cyan : Color.Aquamarine;
            if (isParentPreviewLayer ||
                    !TryDrawDotLayer(gfx, layerColor, pyramidLayer,
                            (l => TryDrawLayerTitle(gfx, l, client, finalOpacity, layerColor))))
            {
                System.Windows.Media.Matrix transformMatrix = viewportTransform.TransformForLayer(pyramidLayer);
                if (ImagePyramidProvider != null)
                {
                    ImagePyramid pyramid = ImagePyramidProvider.Get(pyramidLayer.Guid);
                    if (pyramid != null)
                    {
                        Rectangle imageArea = new Rectangle(Point.Empty, pyramid.ImageSize);
                        System.Windows.Point[] outline = viewportTransform.GetDestPoints(pyramidLayer.GetVisibleBounds());
                        // imageAttributes holds the matrix loaded by DrawLayer. Passing null at
                        // full opacity skips the color adjustment entirely.
                        ImageAttributes newImageAttributes = imageAttributes;
                        if (NoOpacityChange(pyramidLayer, finalOpacity))
                        {
                            newImageAttributes = null;
                        }
                        // After transformMatrix is applied to outline in place, the points are
                        // already in view space. The Graphics transform is therefore swapped for
                        // identity while the pyramid is drawn, and this saved value restores it
                        // afterwards.
                        Matrix originalTransform = gfx.Transform;
                        //do not want the translation in the nSpaceToViewSpace transform matrix
                        transformMatrix.Transform(outline);

                        //Only draw the image if at least one channel is visible.
                        var aChannelIsVisible = false;
                        // A channel counts as visible when it is visible itself and either has no
                        // group (Guid.Empty) or belongs to a group that is not explicitly hidden.
                        // If the group Guid matches no entry, group is null and null == false is
                        // false, so the channel still counts. The first qualifying channel ends
                        // the loop.
                        foreach (var channel in pyramidLayer.ChannelDefinitions)
                        {
                            //Check if the channel is visible at the channel level
                            if (channel.IsVisible)
                            {
                                //Check if the group is also visible if the channel is in a group
                                if (channel.GroupGuid != Guid.Empty)
                                {
                                    var group = pyramidLayer.ChannelGroups.
                                       FirstOrDefault(g => g.Guid == channel.GroupGuid);
                                    if (group?.IsVisible == false)
                                        continue;
                                }
                                aChannelIsVisible = true;
                                break;
                            }
                        }
                        
                        if (aChannelIsVisible)
                        {
                            gfx.Transform = new Matrix();
                            DrawImagePyramid(pyramid, outline, imageArea, gfx, newImageAttributes, highQualityLowSpeed);
                            gfx.Transform = originalTransform;
                        }
                        
                        if (pyramidLayer.IsSelected && !HideAllAnnotations)
                        {
                            // Overwrites the local color, so a preview title drawn below uses the
                            // selection color for a selected layer.
                            layerColor = selectedLayerOutlineColor;
                            System.Windows.Point[] outlineAbsolute = viewportTransform.LayerToView(pyramidLayer, pyramidLayer.GetVisibleBounds());
                            gfx.DrawPolygon(new Pen(layerColor, 2), outlineAbsolute.ToPointFArray());
                        }
                    }
                }
            }
            // Preview children bypassed the dot-and-title path above, so their title is drawn
            // here, after the image.
            if (isParentPreviewLayer)
            {
                TryDrawLayerTitle(gfx, pyramidLayer, client, finalOpacity, layerColor);
            }
        }

        /// <summary>
        /// The result depends only on finalOpacity: true when it is at least 1.0. The layer
        /// argument is not read.
        /// </summary>
        private static bool NoOpacityChange(Rendario.Applications.Perseus.Project.IVisibleLayer pyramidLayer, double finalOpacity)
        {
            return finalOpacity >= 1.0;
        }

        /// <summary>
        /// Paints a rotation badge whose bottom-right corner is at bottomRight. When not linked
        /// with scan rotation, it shows a 330° arc with the angle in its middle and is hidden near
        /// 0°. When linked, it shows a full dial with a needle and the angle underneath. The font
        /// is created once and cached in rotationControlFont.
        /// </summary>
        private void DrawRotationControl(Graphics gfx, Point bottomRight, Rectangle client, Rectangle wholeClient)
        {
            double currentRotationAsRadians = viewportTransform.GetViewerRotation().GetValue(AngleUnit.Radians);
            // Converts radians to degrees, for example π/2 → 90.
            double currentRotation = (currentRotationAsRadians / (2 * Math.PI)) * 360;
            int bottomMargin = 0;
            int labelHMargin = 5, labelVMargin = 5;
            int dropShadowWidth = 1;
            int labelWidth, labelBoxWidth, labelBoxHeight;
            // The font is sized on first use only. Above 800 px of height it scales linearly, so a
            // height of 1200 gives 1.5 times the default point size. Later resizes keep the cached
            // font.
            if (rotationControlFont == null)
            {
                float fontSize;
                if (wholeClientRect.Height > 800)
                {
                    fontSize = wholeClientRect.Height * SystemFonts.DefaultFont.SizeInPoints / 800;
                }
                else
                {
                    fontSize = SystemFonts.DefaultFont.SizeInPoints;
                }
                rotationControlFont = new Font(SystemFonts.DefaultFont.FontFamily, fontSize, GraphicsUnit.Point);
            }
            // Folds the angle into the range -180..180: 270 becomes -90 and -200 becomes 160. In
            // 360 format, negative values are then shifted, so -90 is shown as 270.
            if (currentRotation > 180)
            {
                currentRotation -= 360;
            }
            if (currentRotation < -180)
            {
                currentRotation += 360;
            }
            if (Use360ScanRotationFormat)
            {
                if (currentRotation < 0)
                {
                    currentRotation += 360;
                }
            }
            string rotationString = currentRotation.ToString("0.0");
            if (!LinkedWithScanRotation)
            {
                // Values below 0.01° in magnitude draw nothing, so an unrotated view has no badge.
                if (Math.Abs(currentRotation) < 0.01) // Close enough to 0.0
                {
                    return;
                }
                // The box is sized from the widest expected label rather than the actual one, so
                // it keeps the same size as the value changes. Its height equals its width plus
                // the margins, which gives a square area for the dial.
                SizeF stringSize = gfx.MeasureString("-000.0° ", rotationControlFont);
                labelWidth = (int)stringSize.Width;
                labelBoxWidth = labelWidth + 2 * labelHMargin;
                labelBoxHeight = labelWidth + 2 * labelVMargin;
                Point arcStart = new Point(bottomRight.X - labelBoxWidth, bottomRight.Y - bottomMargin - labelBoxHeight);
                gfx.FillRectangle(RotationControlBackground, arcStart.X, arcStart.Y, labelBoxWidth, labelBoxHeight);
                // Interpolation and smoothing are raised for the arcs only and restored
                // afterwards, so later drawing keeps its own settings.
                InterpolationMode oldInterpolationMode = gfx.InterpolationMode;
                SmoothingMode oldSmoothingMode = gfx.SmoothingMode;
                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gfx.SmoothingMode = SmoothingMode.HighQuality;
                // The arc starts at -80° and sweeps 330°, leaving a 30° gap. The outline pen is
                // drawn first and the dial pen on top of it.
                gfx.DrawArc(RotationOutlineDialPen, arcStart.X + labelHMargin, arcStart.Y + labelVMargin, labelWidth, labelWidth, -80, 330);
                gfx.DrawArc(RotationDialPen, arcStart.X + labelHMargin, arcStart.Y + labelVMargin, labelWidth, labelWidth, -80, 330);
                gfx.InterpolationMode = oldInterpolationMode;
                gfx.SmoothingMode = oldSmoothingMode;
                SizeF rotationTextSize = gfx.MeasureString(rotationString, rotationControlFont);
                PointF textLocation = new PointF(
                    arcStart.X + labelHMargin + (labelWidth / 2f) - (rotationTextSize.Width / 2f),
                    arcStart.Y + labelVMargin + (labelWidth / 2f) - (rotationTextSize.Height / 2f));
                // Draws the outline brush shifted 1 px left, right, up and down, then once
                // centered, and finally the text brush on top, which gives the label a halo. The
                // offsets cancel out, so the last two draws sit at the centered location.
                textLocation.X -= dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                textLocation.X += 2 * dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                textLocation.X -= dropShadowWidth;
                textLocation.Y -= dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                textLocation.Y += 2 * dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                textLocation.Y -= dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextBrush, textLocation);
            }
            else
            {
                SizeF stringSize = gfx.MeasureString("-000.0° ", rotationControlFont);
                labelWidth = (int)stringSize.Width;
                labelBoxWidth = labelWidth + 2 * labelHMargin;
                // The linked mode adds one text line of height below the circle for the label.
                labelBoxHeight = labelWidth + 2 * labelVMargin + (int)(stringSize.Height);
                Point arcStart = new Point(
                    bottomRight.X - (labelBoxWidth),
                    bottomRight.Y - bottomMargin - labelBoxHeight);

                gfx.FillRectangle(RotationControlBackground, arcStart.X, arcStart.Y, labelBoxWidth, labelBoxHeight);
                InterpolationMode oldInterpolationMode = gfx.InterpolationMode;
                SmoothingMode oldSmoothingMode = gfx.SmoothingMode;
                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gfx.SmoothingMode = SmoothingMode.HighQuality;
                gfx.DrawEllipse(RotationOutlineDialPen, arcStart.X + labelHMargin, arcStart.Y + labelVMargin, labelWidth, labelWidth);
                gfx.DrawEllipse(ScanRotationDialPen, arcStart.X + labelHMargin, arcStart.Y + labelVMargin, labelWidth, labelWidth);
                // The needle runs from the dial center to center + (sin θ · r, −cos θ · r) with r
                // = labelWidth/2. Because screen y grows downward, 0 points up and positive angles
                // turn clockwise: θ = π/2 points right.
                gfx.DrawLine(ScanRotationDialPen, arcStart.X + labelHMargin + (labelWidth / 2f), arcStart.Y + labelVMargin + (labelWidth / 2f), (((float)Math.Sin(currentRotationAsRadians)) * labelWidth / 2f) + (arcStart.X + labelHMargin + (labelWidth / 2f)), -(((float)Math.Cos(currentRotationAsRadians)) * labelWidth / 2f) + (arcStart.Y + labelVMargin + (labelWidth / 2f)));

                gfx.InterpolationMode = oldInterpolationMode;
                gfx.SmoothingMode = oldSmoothingMode;

                SizeF rotationTextSize = gfx.MeasureString(rotationString, rotationControlFont);
                // Places the label below the circle, starting half a text height under its bottom
                // edge.
                PointF textLocation = new PointF(
                    arcStart.X + labelHMargin + (labelWidth / 2f) - (rotationTextSize.Width / 2f),
                    arcStart.Y + labelVMargin + (float)(labelWidth) + rotationTextSize.Height / 2f);

                textLocation.X -= dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                textLocation.X += 2 * dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                textLocation.X -= dropShadowWidth;
                textLocation.Y -= dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                textLocation.Y += 2 * dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                textLocation.Y -= dropShadowWidth;
                gfx.DrawString(rotationString + "°", rotationControlFont, RotationTextOutlineBrush, textLocation);
                gfx.DrawString(rotationString + "°", rotationControlFont, ScanRotationTextBrush, textLocation);
            }
        }

        /// <summary>
        /// DragHandleDiameter is used as the half-length of each arm.
        /// The pen defaults to null, so callers must pass one.
        /// </summary>
        private void DrawCrosshair(Graphics gfx, float x, float y, Pen pen = null)
        {
            int armLength = DragHandleDiameter;
            gfx.DrawLine(pen, x - armLength, y, x + armLength, y);
            gfx.DrawLine(pen, x, y - armLength, x, y + armLength);
        }

        /// <summary>
        /// Centers the text horizontally above the point, with its bottom edge 15 px above it. The
        /// optional box starts 5 px left of and above the text and is 50 px taller than the text,
        /// so its bottom lies at y + 30 and it encloses the crosshair.
        /// </summary>
        private void DrawAnnotationCrosshair(Graphics gfx, Pen pen, SolidBrush brush,
            float x, float y, string text, Pen outlinePen, Font annotationFont)
        {
            DrawCrosshair(gfx, x, y, pen);
            SizeF textSize = gfx.MeasureString(text, annotationFont);
            float textX = x - (textSize.Width / 2);
            float textY = y - (15) - textSize.Height;
            gfx.DrawString(text, annotationFont, brush, textX, textY);
            if (outlinePen != null)
            {
                gfx.DrawRectangle(outlinePen, textX - 5, textY - 5, textSize.Width + 10, textSize.Height + 50);
            }
        }

        /// <summary>
        /// Draws an annotation in one of three styles. With vector graphics, those are drawn and
        /// the title goes above them. A point annotation gets a 30 px circle plus a labelled
        /// crosshair. An area gets a filled polygon or rotated ellipse with outline, title and
        /// optional center crosshair. Area notes may then be centered on top.
        /// </summary>
        private void DrawAnnotationLayer(Graphics gfx, AnnotationLayer annotationLayer, double finalOpacity, Rectangle client, Rectangle dirty)
        {
            FovRectangle fov = annotationLayer.GetVisibleBounds();
            System.Windows.Point[] visibleBounds = viewportTransform.LayerToView(annotationLayer, fov);
            Color color = annotationLayer.Color;
            RectangleF rectangle = new RectangleF();


            //marks where ellipse would normally be drawn
            Matrix matrix = gfx.Transform;

            // In offline drawing, annotations not fully inside wholeClientRect are skipped.
            if (OfflineDrawing)
            {
                // if any part of the annotation lies outside of the viewer then do not draw it for performance reason
                if (!ViewFullyContains(((VisibleLayerBase)annotationLayer).GetVisibleBounds(), wholeClientRect))
                {
                    return;
                }
            }

            // Rebuilds the ellipse as an axis-aligned rectangle at corner 0, rotated about that
            // corner. The width is the 0→1 edge, the height the 1→2 edge, and the angle that of
            // the 0→1 edge. With corners (10,10), (10,30) the width is 20 and the rotation 90°.
            if (annotationLayer.IsEllipse)
            {
                rectangle.X = (float)visibleBounds[0].X;
                rectangle.Y = (float)visibleBounds[0].Y;
                rectangle.Width = (float)Math.Sqrt(Math.Pow(visibleBounds[1].X - visibleBounds[0].X, 2) + Math.Pow(visibleBounds[1].Y - visibleBounds[0].Y, 2));
                rectangle.Height = (float)Math.Sqrt(Math.Pow(visibleBounds[2].X - visibleBounds[1].X, 2) + Math.Pow(visibleBounds[2].Y - visibleBounds[1].Y, 2));
                Rendario.Types.Angle rotated = new Rendario.Types.Angle(Math.Atan2(visibleBounds[1].Y - visibleBounds[0].Y, visibleBounds[1].X - visibleBounds[0].X), AngleUnit.Radians);
                matrix.RotateAt((float)rotated.GetValue(AngleUnit.Degrees), rectangle.Location);
            }

            if (annotationLayer.VectorGraphics.Count > 0)
            {
                // The title is drawn only when DrawVectorGraphicsLayer returns true. It sits above
                // the center by half the longer side plus 16 px plus the text height.
                if (DrawVectorGraphicsLayer(gfx, annotationLayer, color, finalOpacity, client, dirty))
                {
                    SolidBrush layerTitleBrush = new SolidBrush(color);
                    SizeF layerTitleSize = gfx.MeasureString(annotationLayer.DisplayName, this.GetOrDefineFont(annotationLayer));
                    float rectWidth = (float)Math.Sqrt(Math.Pow(visibleBounds[1].X - visibleBounds[0].X, 2) + Math.Pow(visibleBounds[1].Y - visibleBounds[0].Y, 2));
                    float rectHeight = (float)Math.Sqrt(Math.Pow(visibleBounds[2].X - visibleBounds[1].X, 2) + Math.Pow(visibleBounds[2].Y - visibleBounds[1].Y, 2));
                    System.Windows.Point centerStage = viewportTransform.LayerToView(annotationLayer, ((VisibleLayerBase)annotationLayer).StagePosition.ToBaseType().ToPointLength());
                    float textX = (float)centerStage.X - (layerTitleSize.Width / 2);
                    float textY = (float)centerStage.Y - ((Math.Max(rectWidth, rectHeight)) / 2) - 16 - layerTitleSize.Height;
                    gfx.DrawString(((VisibleLayerBase)annotationLayer).DisplayName, this.GetOrDefineFont(annotationLayer), layerTitleBrush, textX, textY);
                }
            }
            else if (!annotationLayer.IsArea)
            {
                // A point annotation is anchored at the first corner of its view-space bounds.
                PointF location = visibleBounds[0].ToPointF();

                // Replaces the alpha and keeps the RGB values: an opacity of 0.4 gives alpha 102.
                color = Color.FromArgb((int)(finalOpacity * 255), color);

                Pen pen = new Pen(color, 2);

                // A 30 px circle centered on the point.
                gfx.DrawEllipse(pen, location.X - 15, location.Y - 15, 30, 30);

                Pen crosshairPen;
                Pen crosshairOutlinePen = null;
                if (annotationLayer.IsSelected)
                {
                    // When selected, the same pen draws both the crosshair and the outline box.
                    // Unselected annotations get no box.
                    crosshairPen = crosshairOutlinePen = new Pen(selectedLayerOutlineColor, 1);
                }
                else
                {
                    crosshairPen = new Pen(color, 1);
                }

                SolidBrush textBrush = new SolidBrush(color);
                DrawAnnotationCrosshair(gfx, crosshairPen, textBrush, location.X, location.Y, annotationLayer.DisplayName, crosshairOutlinePen, this.GetOrDefineFont(annotationLayer));
            }
            else
            {
                if (annotationLayer.IsSelected)
                {
                    color = selectedLayerOutlineColor;
                }
                color = Color.FromArgb((int)(finalOpacity * 255), color);

                Pen pen = new Pen(color, 1);
                // Fill alpha multiplies both opacities, so 0.4 × 0.5 × 255 gives 51. The fill uses
                // the layer's own color even when the outline takes the selection color.
                Brush fillBrush = new SolidBrush(Color.FromArgb((int)(finalOpacity * annotationLayer.FillOpacity * 255), annotationLayer.Color));
                if (annotationLayer.IsEllipse)
                {
                    // The rotated matrix applies only to the ellipse. ResetTransform then leaves
                    // the identity transform for the polygon and text, which are already in view
                    // coordinates.
                    gfx.Transform = matrix;
                    gfx.FillEllipse(fillBrush, rectangle);
                    gfx.ResetTransform();
                }
                else
                {
                    gfx.FillPolygon(fillBrush, visibleBounds.ToPointFArray());
                }

                // Outline, title and crosshair are left out only while this selected layer is
                // being resized by the current drag.
                if (!annotationLayer.IsSelected ||
                     (currentDrag == null || currentDrag.Mode != DragHandler.DragMode.Resize))
                {
                    // An area too small to show in full is drawn as a dot instead of its outline
                    // and title.
                    if (IsLayerNonVisible(annotationLayer, 1.0))
                    {
                        DrawDotLayer(gfx, color, annotationLayer);
                    }
                    else
                    {
                        TryDrawLayerTitle(gfx, annotationLayer, client, finalOpacity, pen.Color);
                        if (annotationLayer.IsEllipse)
                        {
                            gfx.Transform = matrix;
                            gfx.DrawEllipse(pen, rectangle);
                            gfx.ResetTransform();
                        }

                        if (!annotationLayer.IsEllipse || annotationLayer.IsSelected)
                        {
                            // if unselected and an ellipse, avoid outline
                            //so no white underline appears during calibration
                            gfx.DrawPolygon(pen, visibleBounds.ToPointFArray());
                        }

                        // The center crosshair needs selection, ShowCenterCrosshairs, and a layer
                        // wider than a drag handle. It is placed at the stage position mapped to
                        // view space.
                        if (annotationLayer.IsSelected && annotationLayer.ShowCenterCrosshairs && IsLayerWiderThanDragHandle(annotationLayer))
                        {
                            System.Windows.Point annotationCenterView = viewportTransform.StageToView(annotationLayer.StagePosition);
                            DrawCrosshair(gfx, Convert.ToSingle(annotationCenterView.X), Convert.ToSingle(annotationCenterView.Y), pen);
                        }
                    }
                }
            }

            // Notes are centered on the layer center using color, which at this point may carry
            // the selection color and the opacity alpha.
            if (annotationLayer.IsArea && annotationLayer.DisplayNotesInCenter && annotationLayer.Notes.Length > 0)
            {
                SolidBrush layerTitleBrush = new SolidBrush(color);
                Font notesFont = this.GetOrDefineFont(annotationLayer);
                SizeF layerNotesSize = gfx.MeasureString(annotationLayer.Notes, notesFont);
                System.Windows.Point centerStage = viewportTransform.LayerToView(annotationLayer, ((VisibleLayerBase)annotationLayer).StagePosition.ToBaseType().ToPointLength());
                float textX = (float)centerStage.X - (layerNotesSize.Width / 2);
                float textY = (float)centerStage.Y - (layerNotesSize.Height / 2);
                gfx.DrawString(annotationLayer.Notes, notesFont, layerTitleBrush, textX, textY);
            }
        }

        /// <summary>
        /// Draws angle, linear and line measurements from the measurement's point list. Other
        /// measurement types draw nothing. Each type may fall back to a dot when the layer is too
        /// small, judged with minMeasurementFactor. The color alpha comes from the layer's own
        /// Opacity, while finalOpacity is passed on separately.
        /// </summary>
        private void DrawMeasurementLayer(Graphics gfx, MeasurementLayer measurementLayer, double finalOpacity)
        {
            MeasurementType measurementType = measurementLayer.MeasurementType;
            IList<PointLength> pointList = measurementLayer.Measurement.PointList;
            Color color = Color.FromArgb((int)(((VisibleLayerBase)measurementLayer).Opacity * 255), measurementLayer.Color);
            bool isSelected = ((VisibleLayerBase)measurementLayer).IsSelected;
            bool isActive = measurementLayer == ActiveLayer;

            // As with annotations, offline drawing skips measurements not fully inside
            // wholeClientRect.
            if (OfflineDrawing)
            {
                // if any part of the annotation lies outside of the viewer then do not draw it for performance reason
                if (!ViewFullyContains(((VisibleLayerBase)measurementLayer).GetVisibleBounds(), wholeClientRect))
                {
                    return;
                }
            }

            if (measurementType == MeasurementType.Angle)
            {
                if (IsLayerNonVisible(measurementLayer, minMeasurementFactor))
                {
                    DrawDotLayer(gfx, color, measurementLayer);
                    return;
                }
                // Assumes the point list holds at least three points: the vertex pair and the
                // third point, in list order.
                DrawAngleMeasure(new AngleMeasureDefinition { PointA = pointList[0], PointB = pointList[1], PointC = pointList[2] }, color,
                        finalOpacity, isSelected, isActive, gfx, this.GetOrDefineFont(measurementLayer));
            }
            else if (measurementType == MeasurementType.Linear)
            {
                if (IsLayerNonVisible(measurementLayer, minMeasurementFactor))
                {
                    DrawDotLayer(gfx, color, measurementLayer);
                    return;
                }
                // A ruler uses the first two points of the list.
                DrawRuler(new RulerDefinition { PointA = pointList[0], PointB = pointList[1] }, color,
                        finalOpacity, isSelected, isActive, gfx, this.GetOrDefineFont(measurementLayer));
            }
            else if (measurementType == MeasurementType.Line)
            {
                if (IsLayerNonVisible(measurementLayer, minMeasurementFactor))
                {
                    DrawDotLayer(gfx, color, measurementLayer);
                    return;
                }
                // Unlike the other two types, the line definition carries the color and display
                // name itself, and the layer is passed on as well.
                DrawLine(new LineDefinition { PointA = pointList[0], PointB = pointList[1], Color = color, Name = ((VisibleLayerBase)measurementLayer).DisplayName },
                        finalOpacity, isSelected, isActive, gfx, this.GetOrDefineFont(measurementLayer), measurementLayer);
            }
        }
    }
}
