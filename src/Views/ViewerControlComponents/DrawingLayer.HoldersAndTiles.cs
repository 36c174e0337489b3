using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.MicroscopeRepresentation;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using GongSolutions.Wpf.DragDrop.Utilities;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.TilingMath;
using Maps.Common.Various;
using Maps.LoggingService;
using Maps.Plugins.Data;
using Maps.Plugins.Business.AutoFunctionMetadata;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.ViewerUserControl;
using Maps.Plugins.Views.ViewerUserControl.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Point = System.Windows.Point;
using SystemFonts = System.Drawing.SystemFonts;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Types.Length;

namespace Maps.UI.Views.ViewerControlComponents
{
    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        /// <summary>
        /// Draws the holder's plain VectorGraphics straight onto the surface, without the path
        /// cache, then adds the sample area labels in the pen's colour. Objects that are not
        /// PolyLine, Curve or Ellipse are ignored.
        /// </summary>
        private static void DrawHolderObjects(Graphics gfx, Pen pen, HolderDefinition holderDefinition)
        {
            foreach (var gfxObj in holderDefinition.VectorGraphics)
            {
                if (gfxObj is PolyLine)
                {
                    var poly = gfxObj as PolyLine;
                    // DrawLines needs at least two points, so a polyline with zero or one point is
                    // skipped rather than passed on.
                    if (poly.Points.Count > 1)
                    {
                        var points = poly.Points.ToArray();
                        Point[] paintPoints = new Point[points.Length];
                        for (int idx = 0; idx < points.Length; idx++)
                        {
                            // Each stage point is converted and its Y negated, so a shape whose Y
                            // grows upward appears upright on a surface whose Y grows downward.
                            paintPoints[idx] = new Point(ViewportTransform.ToDouble(points[idx].X),
                                ViewportTransform.ToDouble(-points[idx].Y));
                        }
                        gfx.DrawLines(pen, paintPoints.ToPointFArray());
                    }
                }
                else if (gfxObj is Curve)
                {
                    var curve = gfxObj as Curve;
                    if (curve.Points.Count > 1)
                    {
                        var points = curve.Points.ToArray();
                        Point[] paintPoints = new Point[points.Length];
                        for (int idx = 0; idx < points.Length; idx++)
                        {
                            paintPoints[idx] = new Point(ViewportTransform.ToDouble(points[idx].X),
                                ViewportTransform.ToDouble(-points[idx].Y));
                        }
                        gfx.DrawCurve(pen, paintPoints.ToPointFArray());
                    }
                }
                else if (gfxObj is Ellipse)
                {
                    var ellipse = gfxObj as Ellipse;
                    var fovRect = ellipse.FovRectangle;
                    
                    // The top edge is negated like every other Y value, so it becomes the
                    // rectangle's top in drawing coordinates.
                    var topLeftPoint = new Point(ViewportTransform.ToDouble(fovRect.Left.ToBaseType()), ViewportTransform.ToDouble(-fovRect.Top.ToBaseType()));
                    // Despite its name, this point holds the converted width and height, not a
                    // corner; it becomes the size of the bounding rectangle.
                    var botRightPoint = new Point(ViewportTransform.ToDouble(fovRect.Width.ToBaseType()),
                        ViewportTransform.ToDouble(fovRect.Height.ToBaseType()));
                    RectangleF rect = new RectangleF(topLeftPoint.ToPointF(), new SizeF(botRightPoint.ToPointF().X, botRightPoint.ToPointF().Y));

                    // Angle.Empty marks a full ellipse; any other start angle draws only an arc.
                    // The start is turned by 180 degrees, so a start of 30 degrees is drawn from
                    // 210.
                    if (ellipse.StartAngle != Angle.Empty)
                    {
                        // PerseusAngle has the opposite polarity to .Net; but would be the same if the viewport had the opposite Y polarity
                        gfx.DrawArc(pen, rect, (float)ellipse.StartAngle.Degrees + 180, (float)ellipse.SweepAngle.Degrees);
                    }
                    else
                    {
                        gfx.DrawEllipse(pen, rect);
                    }
                }
            }
            // The brush is created per call and disposed once the labels have been drawn.
            using (var textBrush = new SolidBrush(pen.Color))
            {
                DrawHolderSampleAreaAnnotations(gfx, textBrush, holderDefinition);
            }
        }

        /// <summary>
        /// Draws the holder's VectorGraphicsEnhanced with anti-aliasing. For each top-level
        /// VectorPath it optionally fills the areas first and then strokes the outlines, so
        /// outlines stay visible over the fill. Labels are always white here.
        /// </summary>
        private static void DrawHolderEnhanced(Graphics gfx, Pen pen, double areaOpacity, bool drawAreas, HolderDefinition holderDefinition)
        {
            // Saving the state and restoring it in finally keeps the anti-aliasing settings from
            // leaking into later drawing, even when drawing throws.
            var originalGfxState = gfx.Save();
            try
            {
                gfx.SmoothingMode = SmoothingMode.AntiAlias;
                gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                var vectorPaths = holderDefinition.VectorGraphicsEnhanced;
                foreach (var graphic in vectorPaths)
                {
                    if (graphic is VectorPath path)
                    {
                        if (drawAreas)
                        {
                            DrawHolderAreas(gfx, areaOpacity, path);
                        }
                        DrawHolderPaths(gfx, pen, path);
                    }
                }
                using (var textBrush = new SolidBrush(Color.White))
                {
                    DrawHolderSampleAreaAnnotations(gfx, textBrush, holderDefinition);
                }
            }
            finally
            {
                gfx.Restore(originalGfxState);
            }
        }

        /// <summary>
        /// Strokes the cached GraphicsPath of a VectorPath and then walks its nested VectorPaths,
        /// stroking each of them with the same pen.
        /// </summary>
        private static void DrawHolderPaths(Graphics gfx, Pen pen, VectorPath path)
        {
            var entry = GetPathEntry(path);
            gfx.DrawPath(pen, entry.GraphicsPath);
            foreach (var childObject in path.VectorObjects)
            {
                if (childObject is VectorPath childPath)
                {
                    DrawHolderPaths(gfx, pen, childPath);
                }
            }
        }

        /// <summary>
        /// Fills each VectorPath in the tree that has a fill colour. The cached entry decides
        /// whether to fill, and the opacity decides the alpha. Paths without a colour are not
        /// filled, but their children are still visited.
        /// </summary>
        private static void DrawHolderAreas(Graphics gfx, double areaOpacity, VectorPath vectorPath)
        {
            var entry = GetPathEntry(vectorPath);
            if (entry.FillColor != null)
            {
                // Opacity is scaled to a byte and truncated. For example, 0.4 gives 102 and 0.5
                // gives 127. The RGB values come from the path itself.
                int alpha = (int)(areaOpacity * 255);
                var brush = new SolidBrush(Color.FromArgb(alpha, vectorPath.FillColor!.Value.R, vectorPath.FillColor!.Value.G, vectorPath.FillColor!.Value.B));
                using (brush)
                {
                    gfx.FillPath(brush, entry.GraphicsPath);
                }
            }
            foreach (var childObject in vectorPath.VectorObjects)
            {
                if (childObject is VectorPath childPath)
                {
                    DrawHolderAreas(gfx, areaOpacity, childPath);
                }
            }
        }

        /// <summary>
        /// Labels each sample area of the holder next to its shape, with a dark halo so the text
        /// stays readable over any background. Areas whose names match neither rule are left
        /// unlabelled.
        /// </summary>
        private static void DrawHolderSampleAreaAnnotations(Graphics gfx, Brush textBrush, HolderDefinition holderDefinition)
        {
            // Sizes are in the surface's current units, so the font and halo scale with whatever
            // transform the surface carries.
            const float SampleAreaLabelFontSize = 2000f;
            const int HaloOffset = 20;

            var font = new Font(SystemFonts.DefaultFont.FontFamily, SampleAreaLabelFontSize);
            using (font)
            {
                foreach (var sampleArea in holderDefinition.SampleAreaDefinitons)
                {
                    var center = sampleArea.GetCenter();
                    string labelText;
                    // Matching ignores case, and "sample area" is tested first, so a name holding
                    // both phrases is labelled by the text after "sample area".
                    if (sampleArea.Name.ToLowerInvariant().Contains("sample area"))
                    {
                        // Keeps the text after the phrase "sample area", trimmed. For example,
                        // "Sample Area 3" becomes "3". A name that is just the phrase gives an
                        // empty label.
                        int phraseIndex = sampleArea.Name.ToLowerInvariant().IndexOf("sample area", StringComparison.Ordinal);
                        labelText = sampleArea.Name.Substring(phraseIndex + "sample area".Length).Trim();
                    }
                    else if (sampleArea.Name.ToLowerInvariant().Contains("slide"))
                    {
                        // The holder definition does not indicate somehow whether a sample area is a slide or not; but 
                        // a slide is removed just as the holder, so the entire working area has this property.
                        labelText = sampleArea.Name;
                    }
                    else
                    {
                        // Any other area gets no label, and it is skipped before measuring or
                        // shape checks, so its shape type cannot cause the exception below.
                        continue;
                    }

                    var labelSize = gfx.MeasureString(labelText, font);

                    double cvtX = ViewportTransform.ToDouble(center.X);
                    double cvtY = ViewportTransform.ToDouble(-center.Y);

                    double width;
                    double height;
                    double denominator;

                    // Gives the half extents of the shape around its centre. For a circle, the
                    // denominator puts diagonal labels on the circle itself: radius 1000 gives an
                    // offset of about 707 on each axis instead of the bounding box corner at 1000.
                    switch (sampleArea.ShapeType)
                    {
                        case ShapeTypeEnum.Rectangle:
                            width = ViewportTransform.ToDouble(sampleArea.Shape.Width) / 2.0;
                            height = ViewportTransform.ToDouble(sampleArea.Shape.Height) / 2.0;
                            denominator = 1;
                            break;
                        case ShapeTypeEnum.Circle:
                            width = ViewportTransform.ToDouble(sampleArea.Shape.Radius);
                            height = width;
                            denominator = Math.Sqrt(2);
                            break;
                        default:
                            // An unsupported shape stops all labelling by throwing; labels already
                            // drawn for earlier areas stay on the surface.
                            throw new ApplicationException("Unknown sample area shape");
                    }

                    double x;
                    double y;
                    // Each case places the text box's top-left corner so the box sits just outside
                    // the shape on that side. For example, TopRight with a rectangle of half
                    // extents 500 by 300 around (0,0) puts the box's bottom-left at (500,-300).
                    switch (sampleArea.LabelPosition)
                    {
                        case SampleAreaDefinition.LabelPositioning.TopRight:
                            x = cvtX + width / denominator;
                            y = cvtY - height / denominator - labelSize.Height;
                            break;
                        case SampleAreaDefinition.LabelPositioning.Top:
                            x = cvtX - labelSize.Width / 2;
                            y = cvtY - height - labelSize.Height;
                            break;
                        case SampleAreaDefinition.LabelPositioning.TopLeft:
                            x = cvtX - width / denominator - labelSize.Width;
                            y = cvtY - height / denominator - labelSize.Height;
                            break;
                        case SampleAreaDefinition.LabelPositioning.Left:
                            x = cvtX - width - labelSize.Width;
                            y = cvtY - labelSize.Height / 2;
                            break;
                        case SampleAreaDefinition.LabelPositioning.BottomLeft:
                            x = cvtX - width / denominator - labelSize.Width;
                            y = cvtY + height / denominator;
                            break;
                        case SampleAreaDefinition.LabelPositioning.Bottom:
                            x = cvtX - labelSize.Width / 2;
                            y = cvtY + height;
                            break;
                        case SampleAreaDefinition.LabelPositioning.BottomRight:
                            x = cvtX + width / denominator;
                            y = cvtY + height / denominator;
                            break;
                        case SampleAreaDefinition.LabelPositioning.Right:
                            x = cvtX + width;
                            y = cvtY - labelSize.Height / 2;
                            break;
                        default:
                            throw new ApplicationException(string.Format("Unknown sample area label position '{0}'", sampleArea.LabelPosition));
                    }
                    
                    using (var haloBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
                    {
                        // The halo is four black copies shifted left, right, up and down by
                        // HaloOffset around a base point raised by 2*HaloOffset. The last steps
                        // return to that base point, so the text lands at (x, y-40) with the halo
                        // centred on it.
                        var location = new PointF((float)x, (float)y - 2*HaloOffset);
                        location.X -= HaloOffset;
                        gfx.DrawString(labelText, font, haloBrush, location);
                        location.X += 2*HaloOffset;
                        gfx.DrawString(labelText, font, haloBrush, location);
                        location.X -= HaloOffset;
                        location.Y -= HaloOffset;
                        gfx.DrawString(labelText, font, haloBrush, location);
                        location.Y += 2*HaloOffset;
                        gfx.DrawString(labelText, font, haloBrush, location);
                        location.Y -= HaloOffset;
                        gfx.DrawString(labelText, font, textBrush, location);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached drawing entry for a VectorPath and builds and stores it on first
        /// request. The lookup and insertion run under cacheLock, so concurrent callers for the
        /// same path get one entry.
        /// </summary>
        private static VectorPathEntry GetPathEntry(VectorPath vectorPath)
        {
            VectorPathEntry entry;
            lock (cacheLock)
            {
                if (!pathCache.TryGetValue(vectorPath, out entry))
                {
                    var graphicsPath = ComposePath(vectorPath);
                    entry = new VectorPathEntry()
                    {
                        GraphicsPath = graphicsPath,
                        FillColor = vectorPath.FillColor != null ? Color.FromArgb(255, vectorPath.FillColor.Value.R, vectorPath.FillColor.Value.G, vectorPath.FillColor.Value.B) : (Color?)null
                    };
                    pathCache.Add(vectorPath, entry);
                }
            }
            return entry;
        }

        /// <summary>
        /// Builds a GraphicsPath from a VectorPath's children in drawing coordinates, with Y
        /// negated as in DrawHolderObjects, and recurses into nested paths. The caller owns the
        /// result, which the cache stores.
        /// </summary>
        private static GraphicsPath ComposePath(VectorPath vectorPath)
        {
            var graphicsPath = new GraphicsPath();
            foreach (var childObject in vectorPath.VectorObjects)
            {
                // A child flagged CloseFigure starts a new figure before its geometry is added and
                // closes it afterwards, so it forms a closed shape and is not joined to the
                // previous child.
                if (childObject.CloseFigure)
                {
                    graphicsPath.StartFigure();                    
                }
                if (childObject is PolyLine poly)
                {
                    var points = poly.Points.ToArray();
                    Point[] paintPoints = new Point[points.Length];
                    for (int idx = 0; idx < points.Length; idx++)
                    {
                        paintPoints[idx] = new Point(ViewportTransform.ToDouble(points[idx].X),
                            ViewportTransform.ToDouble(-points[idx].Y));
                    }
                    graphicsPath.AddLines(paintPoints.ToPointFArray());
                }
                else if (childObject is Ellipse ellipse)
                {
                    var fovRect = ellipse.FovRectangle;

                    var topLeftPoint = new Point(ViewportTransform.ToDouble(fovRect.Left.ToBaseType()), ViewportTransform.ToDouble(-fovRect.Top.ToBaseType()));
                    var botRightPoint = new Point(ViewportTransform.ToDouble(fovRect.Width.ToBaseType()),
                        ViewportTransform.ToDouble(fovRect.Height.ToBaseType()));
                    RectangleF rect = new RectangleF(topLeftPoint.ToPointF(), new SizeF(botRightPoint.ToPointF().X, botRightPoint.ToPointF().Y));

                    // Here the start and sweep angles are passed as given, without the 180-degree
                    // turn used by DrawHolderObjects.
                    if (ellipse.StartAngle != Angle.Empty)
                    {
                        // PerseusAngle has the opposite polarity to .Net; but would be the same if the viewport had the opposite Y polarity
                        graphicsPath.AddArc(rect.X, rect.Y, rect.Width, rect.Height, (float)ellipse.StartAngle.Degrees, (float)ellipse.SweepAngle.Degrees);
                    }
                    else
                    {
                        graphicsPath.AddEllipse(rect);
                    }
                }
                else if (childObject is Curve curve)
                {
                    if (curve.Points.Count > 1)
                    {
                        var points = curve.Points.ToArray();
                        Point[] paintPoints = new Point[points.Length];
                        for (int idx = 0; idx < points.Length; idx++)
                        {
                            paintPoints[idx] = new Point(ViewportTransform.ToDouble(points[idx].X),
                                ViewportTransform.ToDouble(-points[idx].Y));
                        }
                        graphicsPath.AddCurve(paintPoints.ToPointFArray());
                    }
                }
                else if (childObject is VectorPath childPath)
                {
                    var subPath = ComposePath(childPath);
                    // Passing false keeps the nested path's first figure separate from the last
                    // figure already in this path.
                    graphicsPath.AddPath(subPath, false);
                }

                if (childObject.CloseFigure)
                {
                    graphicsPath.CloseFigure();
                }
            }
            return graphicsPath;
        }

        /// <summary>
        /// Disposes every cached entry and empties the cache under cacheLock. The next GetPathEntry
        /// call then builds the path again from the current holder data.
        /// </summary>
        private static void ClearVectorCache()
        {
            lock(cacheLock)
            {
                // The values are copied to an array before disposal, and null entries are skipped.
                var entries = pathCache.Values.ToArray().Where(o => o != null);
                foreach (var entry in entries)
                {
                    entry.Dispose();
                }
                pathCache.Clear();
            }
        }

        /// <summary>
        /// Draws a fiducial marker at a point already in view coordinates: a circle 1 mm across
        /// with a cross 4 mm across, both sized in stage millimetres so the marker scales with
        /// zoom.
        /// </summary>
        private void DrawHolderFiducialOutline(Graphics gfx, Pen pen, Point fiducialCenterLocation, double finalOpacity, Rectangle client, Rectangle dirty)
        {
            var strokeLengthCross = new Length(2, LinearUnit.Millimeters);
            var strokeLengthCircle = new Length(0.5, LinearUnit.Millimeters);
            // StageToView turns the stage lengths into view distances. The 2 mm value is the
            // cross's half length, and the 0.5 mm value is the circle's radius.
            var viewportCross = viewportTransform.StageToView(strokeLengthCross);
            var viewportCircle = viewportTransform.StageToView(strokeLengthCircle);

            var center = fiducialCenterLocation.ToPointF();

            gfx.DrawEllipse(pen, new RectangleF(center.X - viewportCircle, center.Y - viewportCircle,
                viewportCircle * 2, viewportCircle * 2));
            gfx.DrawLine(pen, new PointF(center.X - viewportCross, center.Y), new PointF(center.X + viewportCross, center.Y));
            gfx.DrawLine(pen, new PointF(center.X, center.Y - viewportCross), new PointF(center.X, center.Y + viewportCross));
        }

        /// <summary>
        /// Draws a holder fiducial: first every sub-layer through the general DrawLayer, then the
        /// target images, so the images end up on top of the sub-layers.
        /// </summary>
        private void DrawHolderFiducial(Graphics gfx, HolderFiducialLayer fiducialLayer, double finalOpacity, Rectangle client, Rectangle dirty, bool highQualityLowSpeed)
        {
            foreach(var subLayer in fiducialLayer.Layers)
            {
                DrawLayer(subLayer, gfx, client, dirty, finalOpacity, highQualityLowSpeed, true);
            }
            
            foreach(var imageLayer in fiducialLayer.TargetImages())
            {
                DrawImageLayer(gfx, imageLayer);
            }
        }

        /// <summary>
        /// Draws one tile set in layers: preview tiles, then acquired tiles, then outline, then
        /// either grid lines or a selected-tile crosshair. It can also queue the layer for drawing
        /// on top.
        /// </summary>
        private void DrawTileLayer(Graphics gfx, TileLayer tileLayer, double finalOpacity, Rectangle client, Rectangle dirty, bool highQualityLowSpeed)
        {
            // A null or empty tile array draws nothing at all, not even an outline.
            if (tileLayer.Tiles == null || tileLayer.Tiles.GetLength(0) <= 0)
            {
                return;
            }

            var tileSetOutlineColor = GetTileSetOutlineColor(tileLayer);
            // When TryDrawDotLayer handles the layer, which may also draw its title through the
            // callback, nothing else is drawn for it.
            if (TryDrawDotLayer(gfx, tileSetOutlineColor, tileLayer, l => TryDrawLayerTitle(gfx, l, client, finalOpacity, tileSetOutlineColor)))
            {
                return;
            }
            // Preview tiles go first so that acquired image data, drawn next, covers them.
            DrawLayer(tileLayer.PreviewTileLayer, gfx, client, dirty, finalOpacity, highQualityLowSpeed, true);
            if (tileLayer.HasAcquiredTiles)
            {
                DrawImagePyramidLayer(gfx, tileLayer, finalOpacity, client, dirty, highQualityLowSpeed, false);
            }

            var stagePos = tileLayer.CreateStagePositioning();
            // The on-screen size of tile (0,0), with scan rotation ignored, stands in for every
            // tile when deciding whether grid lines are worth drawing.
            var tileArea = stagePos.GetTileArea_IgnoreScanRotation(0, 0);
            var points = viewportTransform.LayerToView(tileLayer, tileArea);
            var tileLayerFov = tileLayer.GetVisibleBounds();

            // The outline is left out while this selected layer is being resized by a drag.
            // Otherwise it shows when the layer is selected or still has unacquired tiles.
            if (!tileLayer.IsSelected || currentDrag == null ||
                currentDrag.Mode != DragHandler.DragMode.Resize)
            {
                if (!hideAllAnnotations)
                {
                    if (tileLayer.IsSelected || !tileLayer.AllTilesAreAcquired)
                    {
                        DrawSelectionOutlines(gfx, tileLayer, finalOpacity, tileLayerFov, tileSetOutlineColor);
                    }
                }
            }

            // Grid lines appear only when a tile edge is at least 7 view units long. The crosshair
            // is offered only when grid lines are not drawn.
            if (!IgnoreGridLines && !hideAllAnnotations && DistanceBetween(points[0], points[1]) >= 7)
            {
                DrawGridLines(tileLayer, gfx, finalOpacity, client, stagePos);
            }
            else if (SelectedTileCrosshairEnabled && !hideAllAnnotations)
            {
                var rect = GetSelectedTileRect(tileLayer, gfx, client, stagePos);

                if (rect != null)
                {
                    DrawCrosshair(rect, gfx, client);
                }
            }
            // Layers with a selected descendant are recorded by Guid so their objects can be drawn
            // above the others afterwards.
            if (viewerObjectsService != null && !hideAllAnnotations && isAnyChildSelected(tileLayer))
            {
                drawOnTopLayerObjectList.Add(tileLayer.Guid);
            }
            
        }

        /// <summary>
        /// Reports whether the group or any layer beneath it is selected. It searches depth first
        /// and stops at the first hit; a group with no layers and no selection gives false.
        /// </summary>
        private bool isAnyChildSelected(ILayerGroup layerGroup)
        {
            if(layerGroup.IsSelected)
            {
                return true;
            }
            bool isSelected = false;
            foreach (var layer in layerGroup.Layers)
            {
                if (layer is ILayerGroup)
                {
                    isSelected = isAnyChildSelected(layer as ILayerGroup);
                }
                else if(layer.IsSelected) 
                { 
                    isSelected = true; 
                }      
                if (isSelected) 
                { 
                    return isSelected; 
                }
            }      
            return isSelected;
        }
        /// <summary>
        /// Picks the tile set's outline colour. Without an active plugin it is cyan when selected
        /// and gray otherwise. With one, auto-function selection modes win at once, and otherwise
        /// the last manager that can serve the tile decides; gray remains if none can.
        /// </summary>
        private Color GetTileSetOutlineColor(TileLayer tileLayer)
        {
            var plugin = PluginContainer.GetPlugin(tileLayer.PluginGuid);
            var tileSetOutlineColor = Color.Gray;
            if (plugin == null || !plugin.Active)
            {
                tileSetOutlineColor = tileLayer.IsSelected ? Color.Cyan : Color.Gray;
            }
            else
            {
                if (tileLayer.IsSelected)
                {
                    // Only these two selection modes give a selected layer the auto-function
                    // colour, and the managers are then not consulted.
                    if (selectionModeToggle.SelectionMode == Plugins.Interfaces.Services.SelectionMode.MultipleWithOperation ||
                        selectionModeToggle.SelectionMode == Plugins.Interfaces.Services.SelectionMode.SingleWithAutofunction)
                    {
                        tileSetOutlineColor = TileStatusSelectedForAutoFunction;
                        return tileSetOutlineColor;
                    }
                }
                var managers = plugin.GetServices<ITileLayerManager>();
                var tile = Maps.Plugins.Data.Adapters.CreateAdapter(tileLayer);
                // Every serving manager overwrites the colour, so with several matches the last in
                // the sequence wins.
                foreach (var manager in managers)
                    if (manager.CanServe(tile))
                        tileSetOutlineColor = manager.GetOutlineColor(tile);
            }
            return tileSetOutlineColor;
        }

        /// <summary>
        /// Outlines the tile set's visible bounds with a 2-pixel pen. When no tiles are acquired
        /// and its plugin is missing or inactive, the area is also shaded gray first.
        /// </summary>
        private void DrawSelectionOutlines(Graphics gfx, TileLayer tileLayer, double finalOpacity, FovRectangle tileLayerFov, Color tileSetOutlineColor)
        {
            var plugin = PluginContainer.GetPlugin(tileLayer.PluginGuid);
            
            if (!tileLayer.HasAcquiredTiles)
            {
                if (plugin == null || !plugin.Active)
                {
                    var points = viewportTransform.LayerToView(tileLayer, tileLayerFov);
                    // Half-transparent gray scaled by opacity: 1.0 gives alpha 128 and 0.5 gives
                    // 64.
                    Color fillColor = Color.FromArgb((int)(finalOpacity * 128), Color.Gray);
                    gfx.FillPolygon(new SolidBrush(fillColor), points.ToPointFArray());
                }
            }
            var pointsToDraw = viewportTransform.LayerToView(tileLayer, tileLayerFov);
            gfx.DrawPolygon(new Pen(tileSetOutlineColor, 2f), pointsToDraw.ToPointFArray());
        }
        
        /// <summary>
        /// Draws the lollipop handle for a selected, movable layer. Tile layers also need a serving
        /// manager that supports scan rotation and an online viewer; annotation layers must be
        /// areas.
        /// </summary>
        private void DrawLayerLollipop(Graphics gfx, IVisibleLayer selectedLayer)
        {
            if(selectedLayer is TileLayer tileLayer)
            {
                ITileLayer adapter = Plugins.Data.Adapters.CreateAdapter(tileLayer);
                
                // Only the first manager that can serve the adapter decides whether scan rotation
                // is supported.
                ITileLayerManager? selectedTileLayerManager = pluginContainer.GetServices<ITileLayerManager>().FirstOrDefault(manager => manager.CanServe(adapter));
                Color tileSetOutlineColor = GetTileSetOutlineColor(selectedLayer as TileLayer);
                if(selectedLayer.IsSelected && tileLayer.CanMove && selectedTileLayerManager != null && selectedTileLayerManager.IsScanRotationSupported && !IsOffline)
                {
                    DrawLayerLollipop(gfx, selectedLayer, tileSetOutlineColor);
                }
            }
            if (selectedLayer is AnnotationLayer annot)
            {
                if (selectedLayer.IsSelected && annot.CanMove && annot.IsArea)
                {
                    // Annotation areas use the shared selectedLayerOutlineColor rather than a
                    // colour worked out per layer.
                    DrawLayerLollipop(gfx, annot, selectedLayerOutlineColor);
                }
            }
            
        }
    }
}
