/*
 * Renders one frame of the viewer, either straight onto the supplied Graphics or, when the image
 * data cache is on, into an off-screen bitmap that is then copied to the screen. DrawCore draws in
 * a fixed back-to-front order: stage outline, project layers through DrawLayers, then selections,
 * in-progress measurements, the field-of-view overlay, alignment points, free viewer objects,
 * scale bar and rotation control, and the border. Each overlay step has its own try/catch that
 * logs the error, so one failing step does not stop the others. The highlighted field of view is
 * drawn last, outside the cached content, so it can be repainted on its own without re-rendering
 * the layers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Numerics;
using System.Windows;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.UI.Properties;
using Angle = Rendario.Types.Angle;
using AngleUnit = Rendario.Types.AngleUnit;
using Colors = System.Windows.Media.Colors;
using Drawing = System.Drawing;
using FontDescriptor = Rendario.Applications.Perseus.Interfaces.FontDescriptor;
using Graphics = System.Drawing.Graphics;
using Image = System.Drawing.Image;
using Label = Rendario.Applications.Perseus.Project.Label;
using Length = Rendario.Types.Length;
using LinearUnit = Rendario.Types.LinearUnit;
using Position = Rendario.Applications.SAL.Position;
using SystemFonts = System.Drawing.SystemFonts;
using Log = Maps.UI.Properties.Log;

namespace Maps.UI.Views.ViewerControlComponents
{
    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        /// <summary>
        /// The dirty rectangle is only passed on to DrawLayers and DrawLayer; this method paints
        /// the whole client area. When highQualityLowSpeed is left at its default of true, it is
        /// forwarded unchanged to each layer.
        /// </summary>
        private void DrawCore(Graphics gfx, Rectangle client, Rectangle dirty, bool highQualityLowSpeed = true)
        {
            // drawGfx starts as the screen Graphics and is switched to the cache bitmap's Graphics
            // when the full content must be re-rendered into the cache.
            Graphics drawGfx = gfx;

            // A highlight-only invalidation counts only when caching is on. The flag is cleared at
            // once, so the next paint re-renders everything unless it is invalidated as
            // highlight-only again.
            var updateHighlightFov = ImageDataCacheEnabled && invalidatedContent == InvalidatedContent.HighlightFov;
            invalidatedContent = InvalidatedContent.None;

            if (ImageDataCacheEnabled)
            {

                // A highlight-only repaint reuses the existing bitmap as is. If no bitmap exists
                // yet, one is still created and cleared even on that path.
                if (updateHighlightFov == false || imageDataCacheBitmap == null)
                {
                    // The bitmap is rebuilt only when missing or when the client size has changed.
                    // For example, resizing from 800x600 to 1024x768 disposes the old bitmap and
                    // allocates a new one at the new size.
                    if (imageDataCacheBitmap == null || imageDataCacheBitmap.Height != client.Height || imageDataCacheBitmap.Width != client.Width)
                    {
                        imageDataCacheBitmap?.Dispose();
                        imageDataCacheBitmap = new Bitmap(client.Width, client.Height, gfx);
                    }

                    drawGfx = Graphics.FromImage(imageDataCacheBitmap);
                    // The reused bitmap still holds the previous frame, so it is cleared to black
                    // before drawing.
                    drawGfx.FillRectangle(Brushes.Black, 0, 0, client.Width, client.Height);
                }
            }

            // Fast, unsmoothed settings are used for the bulk of the content. The field-of-view
            // block switches to anti-aliasing temporarily, and the scale bar block raises quality
            // for the rotation control.
            drawGfx.CompositingQuality = CompositingQuality.HighSpeed;
            drawGfx.InterpolationMode = InterpolationMode.NearestNeighbor;
            drawGfx.SmoothingMode = SmoothingMode.None;
            drawGfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            if (updateHighlightFov)
            {
                // On a highlight-only repaint, none of the layers or overlays are drawn. The
                // cached frame is copied to the screen and only the highlight at the end of the
                // method is added.
                gfx.DrawImage(imageDataCacheBitmap, 0, 0);
            }
            else
            {
                if (HideStage == false)
                {
                    // The stage is drawn in stage units through the image transform, so the
                    // original transform is kept and restored in finally, even if drawing throws.
                    var oldTransform = drawGfx.Transform;

                    drawGfx.Transform = viewportTransform.ImageTransform.ToDrawing2dMatrix();
                    try
                    {
                        if (StageDiameter != null)
                        {
                            // The stage circle is centred on the stage origin. For a diameter of
                            // 100, the bounding box is (-50, -50, 100, 100).
                            drawGfx.DrawEllipse(StageDiameterPen,
                                                (float)(-StageDiameter / 2).RawValue,
                                                (float)(-StageDiameter / 2).RawValue,
                                                (float)StageDiameter.RawValue,
                                                (float)StageDiameter.RawValue);

                            float radius = (float)(StageDiameter / 2).RawValue;

                            // The indicator marks the stage rotation. It sits at 90 degrees plus
                            // StageR and spans 3 degrees on either side of that angle.
                            var indicatorAngle = new Angle(90, AngleUnit.Degrees) + viewportTransform.StageR;

                            var indicatorWidth = new Angle(3, AngleUnit.Degrees);

                            var path = new GraphicsPath();
                            // The three points form a V notch. The two outer points lie on the
                            // circle at the angle plus and minus 3 degrees, and the tip lies at 90
                            // percent of the radius on the indicator angle. For a radius of 50,
                            // the tip is 45 from the centre.
                            Complex p1 = Complex.FromPolarCoordinates(
                                radius,
                                (indicatorAngle + indicatorWidth).GetValue(AngleUnit.Radians));

                            Complex p2 = Complex.FromPolarCoordinates(
                                radius * 0.9,
                                indicatorAngle.GetValue(AngleUnit.Radians));

                            Complex p3 = Complex.FromPolarCoordinates(
                                radius,
                                (indicatorAngle - indicatorWidth).GetValue(AngleUnit.Radians));

                            path.AddLine(ToPoint(p1), ToPoint(p2));
                            path.AddLine(ToPoint(p2), ToPoint(p3));

                            drawGfx.DrawPath(StageDiameterPen, path);
                        }

                        if (StageLimits != null)
                        {
                            // The limits rectangle starts at the Min corner and spans Max minus
                            // Min. For example, Min (-10, -5) and Max (30, 20) give a 40 by 25
                            // rectangle at (-10, -5).
                            var width = StageLimits.Value.Max.X - StageLimits.Value.Min.X;
                            var height = StageLimits.Value.Max.Y - StageLimits.Value.Min.Y;

                            drawGfx.DrawRectangle(StageDiameterPen,
                                (float)new Length(StageLimits.Value.Min.X).RawValue,
                                (float)new Length(StageLimits.Value.Min.Y).RawValue,
                                (float)width,
                                (float)height);
                        }

                        // This draws a cross one stage unit wide and one tall, centred on the
                        // stage origin.
                        drawGfx.DrawLine(CenterCrossPen, -0.5f, 0, 0.5f, 0);
                        drawGfx.DrawLine(CenterCrossPen, 0, -0.5f, 0, 0.5f);
                    }
                    catch (Exception ex)
                    {
                        // An OverflowException ends the stage drawing without being logged; any
                        // other exception is logged. In both cases drawing continues with the
                        // layers.
                        if (ex is OverflowException == false)
                        {
                            Log.Error("Error in viewer while drawing stage", ex);
                        }
                    }
                    finally
                    {
                        drawGfx.Transform = oldTransform;
                    }
                }

                

                // Draw rest of layers
                if (ProjectData != null && Data != null)
                {
                    // Other code that locks the same ProjectData object cannot run while the
                    // layers and the markers below are being drawn.
                    lock (ProjectData)
                    {
                        // With annotations on top, all layers first draw only their images and
                        // then only their annotations, so every annotation lies above every image.
                        // Otherwise each layer draws both in a single pass, and a later layer's
                        // image can cover an earlier layer's annotations.
                        if (ShowAnnotationsOnTop)
                        {
                            DrawLayers(client, dirty, highQualityLowSpeed, drawGfx, false, true);
                            DrawLayers(client, dirty, highQualityLowSpeed, drawGfx, true, false);
                        }
                        else
                        {
                            DrawLayers(client, dirty, highQualityLowSpeed, drawGfx, true, true);
                        }

                        // Draw a custom border for the island being worked on
                        try
                        {
                            DrawOverlappedOutlineSelection(drawGfx);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error in viewer while drawing drag marker.", ex);
                        }

                        try
                        {
                            DrawDragMarker(drawGfx);
                            
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error in viewer while drawing drag marker.", ex);
                        }
                    }
                }

                if (areaSelection != null)
                {
                    try
                    {
                        // Tile creation and annotation creation share newTilesPen. A plain area
                        // selection is drawn twice: first with a black pen, then with
                        // AreaSelectionPen over it.
                        switch (areaSelection.Operation)
                        {
                            case AreaSelection.Operations.CreateTiles:
                                areaSelection.Draw(drawGfx, newTilesPen);
                                break;
                            case AreaSelection.Operations.CreateAnnotation:
                                areaSelection.Draw(drawGfx, newTilesPen);
                                break;
                            case AreaSelection.Operations.AreaSelection:
                                areaSelection.Draw(drawGfx, new Drawing.Pen(Color.Black));
                                areaSelection.Draw(drawGfx, AreaSelectionPen);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error in viewer while drawing selection rectangle", ex);
                    }
                }

                //We use this viewerObjectService to draw objects in the viewer, we add the objects to the list, then draw them, and then clear the list.
                try
                {
                    // These objects paint onto drawGfx, so they land in the image cache when it is
                    // enabled. The list is cleared in finally, so each object is painted for one
                    // frame only unless it is queued again.
                    foreach (Guid item in drawOnTopLayerObjectList)
                    {
                        viewerObjectsService.PaintForLayer(drawGfx, viewportTransform, item);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error in viewer while drawing layer viewer objects.", ex);
                }
                finally
                {
                    drawOnTopLayerObjectList.Clear();
                }

                // Each of the following in-progress overlays is drawn only when its data is
                // present, and each is isolated in its own try block.
                if (freeHandDrawPoints.Count > 0)
                {
                    try
                    {
                        DrawFreeHandPoints(freeHandDrawPoints, drawGfx);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error in viewer while drawing free hand selection", ex);
                    }
                }

                if (stagePointGraphic.Count > 0)
                {
                    try
                    {
                        drawGfx.DrawPolygon(AreaSelectionPen, stagePointGraphic.ToArray());
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error in viewer while drawing point selection polygon", ex);
                    }
                }

                if (activeRuler != null)
                {
                    try
                    {
                        // Measurements fall back to Color.Lime when no default measurement colour
                        // is set. The active line takes no colour argument.
                        DrawRuler(activeRuler, defaultMeasurementColor ?? Color.Lime, 1, false, false, drawGfx, GlobalAnnotationFont);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error in viewer while drawing ruler", ex);
                    }
                }

                if (activeLine != null)
                {
                    try
                    {
                        DrawLine(activeLine, 1, false, false, drawGfx, GlobalAnnotationFont, null);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error in viewer while drawing line", ex);
                    }
                }

                if (angleMeasureDefinition != null)
                {
                    try
                    {
                        DrawAngleMeasure(this.angleMeasureDefinition, defaultMeasurementColor ?? Color.Lime, 1, false, false, drawGfx, GlobalAnnotationFont);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error in viewer while drawing angle ruler", ex);
                    }
                }

                if (!hideAllAnnotations)
                {
                    // Both the Graphics state and the individual settings are captured here, so
                    // the finally block returns drawGfx to exactly this point whatever the
                    // field-of-view code does to its transform.
                    var state = drawGfx.Save();
                    var matrixSaved = drawGfx.Transform;
                    TextRenderingHint hintSaved = drawGfx.TextRenderingHint;
                    SmoothingMode lastMode = drawGfx.SmoothingMode;

                    try
                    {
                        drawGfx.SmoothingMode = SmoothingMode.AntiAlias;
                        drawGfx.TextRenderingHint = TextRenderingHint.AntiAlias;

                        var viewerRotation = (float)viewportTransform.GetViewerRotation().GetValue(AngleUnit.Degrees);

                        // The field-of-view rotation stays 0 for a null or empty field of view. It
                        // is used both for the stage-position cross and for the rectangle.
                        float projectFovRotation = 0;
                        if (FovRectangle.IsNullOrEmpty(currentFieldOfView) == false)
                        {
                            projectFovRotation = (float)currentFieldOfView.RotationAngle.ToBaseType().Degrees;
                        }

                        // The stage-position cross needs a field of view and a stage position with
                        // both X and Y present. It is skipped when FovState is Disabled, although
                        // the rotations are still applied to the transform.
                        if (currentFieldOfView != null && 
                            (currentStagePosition != null && currentStagePosition.X != null && currentStagePosition.Y != null))
                        {
                            
                            System.Windows.Point stageInViewerPoint = viewportTransform.StageToView(currentStagePosition.X, currentStagePosition.Y);
                            // The rotations are prepended and the translation is appended. As a
                            // result, the cross is rotated by viewerRotation minus
                            // projectFovRotation about its own centre and then moved to the stage
                            // position in view pixels.
                            drawGfx.RotateTransform(-projectFovRotation);
                            drawGfx.RotateTransform(viewerRotation);
                            if (FovState != FovState.Disabled)
                            {
                                drawGfx.TranslateTransform(Convert.ToSingle(stageInViewerPoint.X), Convert.ToSingle(stageInViewerPoint.Y), MatrixOrder.Append);
                                drawGfx.DrawLine(StagePositionPen, -positionCrossSize, 0, positionCrossSize, 0);
                                drawGfx.DrawLine(StagePositionPen, 0, -positionCrossSize, 0, positionCrossSize);

                            }
                        }

                        if (FovRectangle.IsNullOrEmpty(currentFieldOfView) == false)
                        {
                            // The position is the field of view's top-left corner in view pixels,
                            // and the size is its extent in view pixels. The rectangle is then
                            // drawn at (0, 0) in a transform built from these values.
                            System.Windows.Point currentFovPosition = viewportTransform.StageToView(currentFieldOfView.GetTopLeftAsPointLength());
                            SizeF sizeInViewer = viewportTransform.StageToView(currentFieldOfView.GetAsSizeLength());

                            // The transform is rebuilt from scratch. First the rectangle is
                            // rotated about its own centre by the negative field-of-view rotation.
                            // Then the whole thing is rotated about its top-left corner by the
                            // viewer rotation and moved so that corner lands on
                            // currentFovPosition.
                            drawGfx.ResetTransform();
                            drawGfx.TranslateTransform(-sizeInViewer.Width / 2.0f, -sizeInViewer.Height / 2.0f);
                            drawGfx.RotateTransform(-projectFovRotation, MatrixOrder.Append);
                            drawGfx.TranslateTransform(sizeInViewer.Width / 2.0f, sizeInViewer.Height / 2.0f, MatrixOrder.Append);
                            drawGfx.RotateTransform(viewerRotation, MatrixOrder.Append);
                            drawGfx.TranslateTransform(Convert.ToSingle(currentFovPosition.X), Convert.ToSingle(currentFovPosition.Y), MatrixOrder.Append);

                            // The pen reflects the field-of-view state. An out-of-limits position
                            // gets the invalid pen, and a disabled state gets the disabled pen
                            // plus both diagonals as a cross-out.
                            if (FovState == FovState.PositionIsOutsideStageLimitsForFov)
                            {
                                drawGfx.DrawRectangle(StagePositionInvalidPen, 0, 0, sizeInViewer.Width, sizeInViewer.Height);
                            }
                            else if (FovState == FovState.Disabled)
                            {
                                drawGfx.DrawRectangle(StagePositionDisabledPen, 0, 0, sizeInViewer.Width, sizeInViewer.Height);
                                drawGfx.DrawLine(StagePositionDisabledPen, 0, 0, sizeInViewer.Width, sizeInViewer.Height);
                                drawGfx.DrawLine(StagePositionDisabledPen, sizeInViewer.Width, 0, 0, sizeInViewer.Height);
                            }
                            else
                            {
                                drawGfx.DrawRectangle(StagePositionPen, 0, 0, sizeInViewer.Width, sizeInViewer.Height);
                            }

                            StringFormat centerFormat = new StringFormat
                            {
                                Alignment = StringAlignment.Center,
                                LineAlignment = StringAlignment.Center
                            };

                            string fovRotationText = FormatedFieldOfViewText;
                            SizeF rotationTextSize = drawGfx.MeasureString(fovRotationText, SystemFonts.DefaultFont);

                            // The text bands are 1.4 times the measured text height, truncated.
                            // For a height of 13, that gives 18.2, stored as 18.
                            int textHeight = (int)(rotationTextSize.Height * 1.4);
                            // The band text follows the rectangle's net rotation but is flipped
                            // when it would read upside down. For example, 120 becomes 300, which
                            // is the same as -60, and -120 becomes -300, which is the same as 60.
                            float textRotation = (viewerRotation - projectFovRotation) % 180;
                            if (textRotation > 90)
                            {
                                textRotation = textRotation + 180;
                            }
                            if (textRotation < -90)
                            {
                                textRotation = textRotation - 180;
                            }

                            // The rotation text is shown only if it fits within the rectangle's
                            // width on screen. Its band sits directly below the rectangle.
                            if (rotationTextSize.Width < sizeInViewer.Width)
                            {
                                RectangleF textBackground = new RectangleF(0, sizeInViewer.Height, sizeInViewer.Width, textHeight);
                                drawGfx.FillRectangle(FovTextBgBrush, textBackground);
                                drawGfx.DrawRectangle(StagePositionPen, textBackground.Left, textBackground.Top, textBackground.Width, textBackground.Height);

                                var oldTransform = drawGfx.Transform;
                                // The band centre is mapped to device coordinates through the
                                // current transform. The text is then drawn with only textRotation
                                // applied about that point, so it stays centred on the band but
                                // keeps its flip.
                                PointF[] center = new PointF[] { new PointF(sizeInViewer.Width / 2f, sizeInViewer.Height + textHeight / 2) };
                                drawGfx.Transform.TransformPoints(center);

                                drawGfx.ResetTransform();
                                drawGfx.RotateTransform(textRotation, MatrixOrder.Append);
                                drawGfx.TranslateTransform(center[0].X, center[0].Y, MatrixOrder.Append);

                                RectangleF drawRect = new RectangleF(
                                    -sizeInViewer.Width / 2,
                                    -textHeight / 2,
                                    sizeInViewer.Width,
                                    textHeight);

                                drawGfx.DrawString(fovRotationText, SystemFonts.DefaultFont, RotationTextBrush, drawRect, centerFormat);

                                // The field-of-view transform is put back so that the label band
                                // below is positioned in the same rectangle space.
                                drawGfx.Transform = oldTransform;
                            }

                            // The label band sits directly above the rectangle and is one pixel
                            // shorter than the text band. It is drawn only if the label fits
                            // within the rectangle's width.
                            if (!string.IsNullOrEmpty(FovDescriptor.Label))
                            {
                                SizeF fovLabelSize = drawGfx.MeasureString(FovDescriptor.Label, SystemFonts.DefaultFont);
                                if (fovLabelSize.Width < sizeInViewer.Width)
                                {


                                    RectangleF labelBackground = new RectangleF(0, -textHeight, sizeInViewer.Width, textHeight - 1);

                                    drawGfx.FillRectangle(LabelBackgroundBrush, labelBackground);
                                    drawGfx.DrawRectangle(LabelBackgroundEdgePen, labelBackground.Left, labelBackground.Top, labelBackground.Width, labelBackground.Height);

                                    PointF[] center = new PointF[]
                                    {
                                        new PointF(sizeInViewer.Width/2f,(float)(-textHeight/2))
                                    };
                                    // The label centre is mapped and rotated the same way as the
                                    // rotation text. The transform is not restored here; the outer
                                    // finally does that.
                                    drawGfx.Transform.TransformPoints(center);

                                    drawGfx.ResetTransform();
                                    drawGfx.RotateTransform(textRotation, MatrixOrder.Append);
                                    drawGfx.TranslateTransform(center[0].X, center[0].Y, MatrixOrder.Append);

                                    RectangleF drawRect = new RectangleF(
                                        -sizeInViewer.Width / 2,
                                        (float)(-textHeight / 2),
                                        sizeInViewer.Width,
                                        textHeight);
                                    drawGfx.DrawString(FovDescriptor.Label, SystemFonts.DefaultFont, LabelBrush, drawRect, centerFormat);
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error in viewer while drawing stage position", ex);
                    }
                    finally
                    {
                        // Restoring the transform, text hint and smoothing mode explicitly, and
                        // then the saved state, returns drawGfx to its fast drawing settings for
                        // the steps that follow.
                        drawGfx.Transform = matrixSaved;
                        drawGfx.TextRenderingHint = hintSaved;
                        drawGfx.SmoothingMode = lastMode;
                        drawGfx.Restore(state);
                    }
                }

                try
                {
                    DrawAlignmentPoints(drawGfx, client);
                }
                catch (Exception ex)
                {
                    Log.Error("Error in viewer while drawing alignment points", ex);
                }

                if (viewerObjectsService != null && hideAllAnnotations == false)
                {
                    // Free viewer objects are painted here, after the alignment points and before
                    // the scale bar. They are skipped entirely when all annotations are hidden.
                    viewerObjectsService.PaintFree(drawGfx, viewportTransform, Guid.Empty);
                }

                if (!HideScaleBar)
                {
                    try
                    {
                        // When a whole-client rectangle is set, the scale bar is sized and placed
                        // for that larger area rather than the visible client area. In that case
                        // largeImage is true.
                        Drawing.Rectangle imageDisplayArea = WholeClientRect.IsEmpty ? client : WholeClientRect;
                        Drawing.Size imageDisplaySize = imageDisplayArea.Size;
                        // This gives the stage length of one view unit, taken from the
                        // whole-viewport transform. It sets the scale the bar represents.
                        double userUnitsToStageUnits = WholeViewportTransform.ViewToStage(1).RawValue;
                        bool largeImage = !WholeClientRect.IsEmpty;
                        Drawing.Font scalebarFont = null;
                        // The scale bar receives the global annotation font only when a FontFamily
                        // is set; otherwise it receives null.
                        if (FontFamily != null)
                        {
                            scalebarFont = GlobalAnnotationFont;
                        }


                        ScalebarProperties scalebarProperties = ScalebarHelper.CalculateScalebarProperties(imageDisplaySize, userUnitsToStageUnits, largeImage, scalebarFont);

                        Drawing.Rectangle drawingRectangle = scalebarProperties.GetScalebarBRRectangleInImage(imageDisplayArea);

                        ScalebarHelper.DrawScalebar(drawGfx, scalebarProperties, drawingRectangle.Location, scalebarDrawingTools);

                        // These high-quality settings are not reset afterwards, so the border
                        // below is drawn with them as well.
                        if (!HideAllAnnotations)
                        {
                            drawGfx.InterpolationMode = InterpolationMode.High;
                            drawGfx.SmoothingMode = SmoothingMode.HighQuality;
                            drawGfx.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                            drawGfx.CompositingQuality = CompositingQuality.HighQuality;

                            // The rotation control is anchored at the top-right corner of the
                            // scale bar's rectangle and is given the same area that the scale bar
                            // used.
                            Drawing.Point rotationControlPosition = new Drawing.Point(drawingRectangle.Right, drawingRectangle.Top);

                            if (!WholeClientRect.IsEmpty)
                            {
                                DrawRotationControl(drawGfx, rotationControlPosition, client, WholeClientRect);
                            }
                            else
                            {
                                DrawRotationControl(drawGfx, rotationControlPosition, client, client);
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error in viewer while drawing scale bar", ex);
                    }

                }

                // The border is drawn for on-screen painting only, not when OfflineDrawing is set.
                if (OfflineDrawing == false)
                {
                    drawGfx.DrawRectangle(borderPen, client);
                }

                //finishing drawing image data cache.
                if (ImageDataCacheEnabled)
                {
                    // The cache Graphics is disposed before the bitmap is copied to the screen.
                    // drawGfx then points back at the screen, so the highlight below goes on top
                    // of the copy and not into the cache.
                    drawGfx.Dispose();

                    drawGfx = gfx;
                    drawGfx.DrawImage(imageDataCacheBitmap, 0, 0);
                }
            }
            // The highlight is drawn on every paint, including highlight-only repaints, as a
            // crosshair plus the field-of-view polygon in view pixels.
            if (highlightFov != null)
            {
                var stagePolygon = viewportTransform.StageToView(highlightFov).ToPointFArray();

                DrawCrosshair(stagePolygon, drawGfx, client, highlightFovPen);
                drawGfx.DrawPolygon(highlightFovPen, stagePolygon);

            }
        }


        /// <summary>
        /// Each layer is drawn at opacity 1.0, and the annotation and image flags are passed
        /// through. A layer that throws is logged under its own name, and the remaining layers are
        /// still drawn.
        /// </summary>
        private void DrawLayers(Rectangle client, Rectangle dirty, bool highQualityLowSpeed, Graphics targetGfx, bool drawAnnotations, bool drawImages) //draw all layers
        {
            foreach (ILayer layer in data)
            {
                try
                {
                    DrawLayer(layer, targetGfx, client, dirty, 1.0, highQualityLowSpeed, drawAnnotations, drawImages, false);
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("Error in viewer while drawing layer {0}", layer), ex);
                }
            }
        }

        /// <summary>
        /// Nothing is drawn unless alignment mode is on. Point 1 is the shared anchor: lines run
        /// from it to points 2 and 3 only when both ends are enabled. The lines are drawn before
        /// the markers so the markers sit on top.
        /// </summary>
        private void DrawAlignmentPoints(Graphics gfx, Rectangle client)
        {
            if (alignmentModeEnabled)
            {
                System.Windows.Point point1InPixels = viewportTransform.StageToView(AlignmentPoint1);
                System.Windows.Point point2InPixels = viewportTransform.StageToView(AlignmentPoint2);
                System.Windows.Point point3InPixels = viewportTransform.StageToView(AlignmentPoint3);



                if (AlignmentPoint2Enabled && AlignmentPoint1Enabled)
                {
                    gfx.DrawLine(alignmentLinePen, Convert.ToSingle(point1InPixels.X), Convert.ToSingle(point1InPixels.Y), Convert.ToSingle(point2InPixels.X), Convert.ToSingle(point2InPixels.Y));
                }

                if (AlignmentPoint3Enabled && AlignmentPoint1Enabled)
                {
                    gfx.DrawLine(alignmentLine2Pen, Convert.ToSingle(point1InPixels.X), Convert.ToSingle(point1InPixels.Y), Convert.ToSingle(point3InPixels.X), Convert.ToSingle(point3InPixels.Y));
                }

                if (AlignmentPoint1Enabled)
                {
                    DrawAlignmentPoint(gfx, point1InPixels, alignmentPoint1Pen, alignmentPoint1CrossPen);
                }

                if (AlignmentPoint2Enabled)
                {
                    DrawAlignmentPoint(gfx, point2InPixels, alignmentPoint2Pen, alignmentPoint2CrossPen);
                }

                if (AlignmentPoint3Enabled)
                {
                    DrawAlignmentPoint(gfx, point3InPixels, alignmentPoint3Pen, alignmentPoint3CrossPen);
                }
            }
        }

        /// <summary>
        /// The cross arms and the circle both use AlignmentPointCircleRadius in pixels. For a
        /// radius of 6 at (100, 50), the arms run from 94 to 106 and from 44 to 56, and the
        /// circle's bounding box is (94, 44, 12, 12).
        /// </summary>
        private static void DrawAlignmentPoint(System.Drawing.Graphics gfx, System.Windows.Point pixelPoint, System.Drawing.Pen circlePen, System.Drawing.Pen crossPen)
        {
            gfx.DrawLine(crossPen, Convert.ToSingle(pixelPoint.X) - AlignmentPointCircleRadius, Convert.ToSingle(pixelPoint.Y), Convert.ToSingle(pixelPoint.X) + AlignmentPointCircleRadius, Convert.ToSingle(pixelPoint.Y));
            gfx.DrawLine(crossPen, Convert.ToSingle(pixelPoint.X), Convert.ToSingle(pixelPoint.Y) - AlignmentPointCircleRadius, Convert.ToSingle(pixelPoint.X), Convert.ToSingle(pixelPoint.Y) + AlignmentPointCircleRadius);

            gfx.DrawEllipse(circlePen, Convert.ToSingle(pixelPoint.X) - AlignmentPointCircleRadius, Convert.ToSingle(pixelPoint.Y) - AlignmentPointCircleRadius, 2 * AlignmentPointCircleRadius, 2 * AlignmentPointCircleRadius);
        }

        /// <summary>
        /// Only fiducials with a user location are drawn. Each one gets a yellow rectangle, 2 mm by
        /// 1.5 mm on the stage, centred on that location, with the fiducial's name centred
        /// horizontally above it.
        /// </summary>
        private void DrawFiducialPlaces(Graphics gfx, HolderOutlineLayer holderOutlineLayer, Rectangle client, Rectangle dirty)
        {
            // Fonts
            Drawing.Font drawFont = new Drawing.Font(Drawing.FontFamily.GenericSerif, 10);

            // Pens
            Drawing.Pen p = new Drawing.Pen(Drawing.Color.Yellow, 1f);

            foreach (FiducialInfo f in holderOutlineLayer.Holder.Fiducials)
            {
                if (f.UserLocation.HasValue)
                {
                    // The marker size is converted from stage millimetres to view pixels, so it
                    // grows and shrinks with the zoom level.
                    float fiducialRealSizeW = viewportTransform.StageToView(new Length(2, LinearUnit.Millimeters));
                    float fiducialRealSizeH = viewportTransform.StageToView(new Length(1.5, LinearUnit.Millimeters));

                    System.Windows.Point userLocation = viewportTransform.StageToView(f.UserLocation.Value);
                    gfx.DrawRectangle(p, Convert.ToSingle(userLocation.X) - fiducialRealSizeW / 2, Convert.ToSingle(userLocation.Y) - fiducialRealSizeH / 2, fiducialRealSizeW, fiducialRealSizeH);
                    string name = f.Name;
                    SizeF nameSize = gfx.MeasureString(name, drawFont);

                    gfx.DrawString(name, drawFont, Brushes.Yellow, new System.Drawing.PointF(Convert.ToSingle(userLocation.X) - nameSize.Width / 2, Convert.ToSingle(userLocation.Y) - fiducialRealSizeW / 2 - nameSize.Height));
                }
            }
        }
    }
}
