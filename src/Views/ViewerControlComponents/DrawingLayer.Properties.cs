/*
 * Holds the settable state of the DrawingLayer overlay and the helpers it draws with. Most setters
 * store the new value and call Invalidate only when the value has actually changed, so assigning
 * the same value again causes no repaint. OnSetCursor picks the mouse cursor by asking DragHandler
 * for a handle of the active layer under the point, and otherwise falls back to the base cursor.
 * Setting ProjectData renders scaled copies of the project's image layers into SmallImageCache,
 * which is a set of rings of preallocated bitmaps at halving sizes. GenerateColorMap turns
 * gray-level color maps into GDI+ ColorMap entries, and nested classes carry ruler, line and angle
 * measurements and the event argument types.
 */
using Common.CoreLib;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
// Disambiguate name usage
using ImageLayer = Rendario.Applications.Perseus.Project.ImageLayer;
using Layer = Rendario.Imaging.DisplayClient.Layer;
using Rendario.Imaging.DisplayClient;

using System.Collections;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows;
// disambiguate name usage
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Types;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Maps.Services.APELSetup;
using Maps.Plugins.Interfaces.Entities;
using Maps.Plugins.Interfaces.AcessControl;
using Maps.Common.Types;
using Maps.Common.Extensions;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;

namespace Maps.UI.Views.ViewerControlComponents
{
    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        /// <summary>
        /// Decides the cursor in priority order. The wait cursor wins outright. Otherwise, when
        /// layer data is loaded and index is 1, the active layer is tested for a drag handle under
        /// the point. Every path that finds no usable handle falls through to the base class
        /// cursor.
        /// </summary>
        public override System.Windows.Forms.Cursor OnSetCursor(ILayerMgrInternal mgr, Rectangle client, System.Drawing.Point point, int index)
        {
            if (this.UseWaitCursor)
            {
                return System.Windows.Forms.Cursors.AppStarting;
            }

            // data is the field behind Data, so a null list skips all drag handling.
            if (data != null && index == 1)
            {
                // An ActiveLayer that does not implement IDragLayer yields null here and goes
                // straight to the base cursor.
                var dragLayer = this.ActiveLayer as IDragLayer;

                // A hidden layer, a layer under a hidden parent, or a layer with zero opacity gets
                // no drag cursor at all.
                if (dragLayer != null
                    && dragLayer.Visible
                    && dragLayer.ParentVisible
                    && dragLayer.Opacity > 0.0)
                {
                    // not in this layer ignore list, might have changed that state
                    if (LayerIgnoreList == null || !LayerIgnoreList.Contains(dragLayer))
                    {
                        // Only layers that can be moved or resized are hit-tested for handles;
                        // other layers drop to the sub-region check below.
                        if (dragLayer.CanResize || dragLayer.CanMove)
                        {
                            // A lock from either the pyramid provider or the lock service, both
                            // keyed by the layer Guid, disables handles, and a locked layer also
                            // drops to the sub-region check.
                            if (!ImagePyramidProvider.IsLocked(dragLayer.Guid)
                                && !layerLockService[dragLayer.Guid].IsLocked)
                            {
                                // The lookup uses the current viewportTransform and ProjectData; a
                                // null result falls through to the base cursor.
                                DragHandler dragHandler = DragHandler.GetDragHandlerAtPoint(dragLayer, this, point, this.viewportTransform, this.ProjectData);

                                // A Move handle on a layer that cannot move is ignored. For
                                // example, a layer with CanResize true and CanMove false can show
                                // resize cursors but never the move cursor.
                                if (dragHandler != null && (dragLayer.CanMove || dragHandler.Mode != DragHandler.DragMode.Move))
                                {
                                    return dragHandler.Cursor;
                                }
                                // Reached when an unlocked movable or resizable layer has no
                                // usable handle here; CheckForLayerSubRegion is skipped on this
                                // path.
                                return base.OnSetCursor(mgr, client, point, index);
                            }
                        }
                        // Runs only for layers that are neither movable nor resizable, or that are
                        // locked. Its result is not used, and the base cursor is returned below.
                        DragHandler.CheckForLayerSubRegion(dragLayer, this, point, viewportTransform);
                    }
                }
            }
            return base.OnSetCursor(mgr, client, point, index);
        }

        public bool IsOffline
        {
            get
            {
                // False whenever applicationService is null; otherwise true if either of the two
                // offline flags is set.
                return applicationService != null && (applicationService.IsOfflineViewer || applicationService.IsOfflinePlugin);
            }
        }

        public bool IsMiniViewer { get; set; }

        public bool ShowLayerAnnotations
        {
            get
            {
                return showLayerAnnotations;
            }
            set
            {
                // This equality guard is the pattern most setters here follow: assigning the value
                // already held stores nothing and requests no repaint.
                if (showLayerAnnotations != value)
                {
                    showLayerAnnotations = value;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// Turns on/off an AppStarting wait cursor
        /// </summary>
        public bool UseWaitCursor { get; set; } = false;

        /// <summary>
        /// Replacing the project starts a precache of its image layers. Data must already be
        /// non-null for that precache to do anything, because PrecacheImageLayers returns early
        /// otherwise and Data's own setter does not precache.
        /// </summary>
        public PerseusProject ProjectData
        {
            get
            {
                return this.projectData;
            }
            set
            {
                if (this.projectData != value)
                {
                    this.projectData = value;
                    // Unlike most setters here, this one does not call Invalidate; it only fills
                    // the small image cache.
                    this.PrecacheImageLayers();
                }
            }
        }

        /// <summary>
        /// Renders the project's image layers into every level of smallImageCache, up to each
        /// level's capacity.
        /// </summary>
        private void PrecacheImageLayers()
        {
            try
            {
                if (ProjectData != null && this.Data != null)
                {
                    // ProjectData itself is the lock object, so code that locks the same project
                    // cannot run while its layers are listed, copied with ToList and rendered.
                    lock (ProjectData)
                    {
                        smallImageCache.PrecacheImages(ProjectData.AllLayers<ImageLayer>(false).ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading layers or rendering images is logged and swallowed, so
                // the ProjectData setter does not throw; the cache may then be only partly filled.
                Log.Error("Error in viewer while drawing drag marker.", ex);
            }
        }


        /// <summary>
        /// Replacement is detected by reference, so changing the current list in place does not
        /// invalidate; assign a new list to force a repaint. A null list turns off drag cursors in
        /// OnSetCursor.
        /// </summary>
        public IList<ILayer> Data
        {
            get
            {
                return this.data;
            }
            set
            {
                if (this.data != value)
                {
                    this.data = value;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// OnSetCursor calls IsLocked on this provider, so it must be set before drag cursors are
        /// requested for a visible drag layer.
        /// </summary>
        public IImagePyramidProvider ImagePyramidProvider
        {
            get
            {
                return imagePyramidProvider;
            }
            set
            {
                if (imagePyramidProvider != value)
                {
                    imagePyramidProvider = value;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// Repaints the layer after a tile layer image was updated.
        /// </summary>
        /// <param name="tileLayerId"></param>
        /// <param name="updateRect"></param>
        public void ImageUpdate(Guid tileLayerId, Rectangle updateRect)
        {
            // Both arguments are unused, and any tile update repaints the whole layer.
            this.Invalidate();
        }

        public Length StageDiameter
        {
            get
            {
                return this.stageDiameter;
            }
            set
            {
                if (this.stageDiameter != value)
                {
                    this.stageDiameter = value;
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// Besides storing the position, the setter updates viewportTransform.StageR from the
        /// position's R component before it repaints, so the transform and the stored position
        /// agree when the repaint runs.
        /// </summary>
        public Rendario.Applications.SAL.Position CurrentStagePosition
        {
            get
            {
                return this.currentStagePosition;
            }
            set
            {
                if (this.currentStagePosition != value)
                {
                    this.currentStagePosition = value;
                    if (this.currentStagePosition.HasR)
                    {
                        // R is converted through Quantity to a double and read as radians; for
                        // example, an R of 1.5708 becomes a StageR of about 90 degrees.
                        this.viewportTransform.StageR =
                           new Angle((double)(Rendario.Common.Quantities.Quantity)this.currentStagePosition.R, AngleUnit.Radians);
                    }
                    else
                    {
                        // A position without R resets the rotation to Angle.Empty instead of
                        // keeping the previous rotation.
                        this.viewportTransform.StageR = Angle.Empty;
                    }
                    this.Invalidate();
                }
            }
        }


        /// <summary>
        /// Cached text for the current field of view. It is recomputed only when CurrentFieldOfView
        /// changes, so it is formatted once per change and not on every read.
        /// </summary>
        private string FormatedFieldOfViewText { get; set; }
        public FovRectangle CurrentFieldOfView
        {
            get
            {
                return this.currentFieldOfView;
            }
            set
            {
                // Object.Equals handles null and uses the type's own Equals. Null replaced by
                // null, or a rectangle replaced by an equal one, therefore skips both the
                // reformatting and the repaint.
                if (!Object.Equals(this.currentFieldOfView, value))
                {
                    this.currentFieldOfView = value;
                    this.FormatedFieldOfViewText = FormatFOVIntoString(this.currentFieldOfView);
                    this.Invalidate();
                }
            }
        }

        public FovState FovState
        {
            get
            {
                return this.fovState;
            }
            set
            {
                if (this.fovState != value)
                {
                    this.fovState = value;
                    this.Invalidate();
                }
            }
        }

        public FovDescriptor FovDescriptor
        {
            get
            {
                return this.fovDescriptor;
            }
            set
            {
                if (this.fovDescriptor != value)
                {
                    this.fovDescriptor = value;
                    // Changing the descriptor also sets the label brushes and the edge pen to
                    // null, so none made for the previous descriptor outlive the change.
                    this.labelBackgroundBrush = null;
                    this.labelBackgroundEdgePen = null;
                    this.labelBrush = null;
                    this.Invalidate();
                }
            }
        }

        public Color CursorColor
        {
            get
            {
                return this.cursorColor;
            }
            set
            {
                if (this.cursorColor != value)
                {
                    this.cursorColor = value;
                    // The cursor color and font setters pass true to Invalidate, unlike most other
                    // setters here, which call the parameterless overload.
                    this.Invalidate(true);
                }
            }
        }

        public bool IgnoreLayerVisibility { get; set; }

        public bool LinkedWithScanRotation
        {
            get
            {
                return this.linkedWithScanRotation;
            }
            set
            {
                if (this.linkedWithScanRotation != value)
                {
                    this.linkedWithScanRotation = value;
                    this.Invalidate();
                }
            }
        }

        /// <param name="displayClientControl"></param>
        public void BindMouseDrag(DisplayClientControl displayClientControl)
        {
            // Binds the left button to this layer at index 0. UnbindMouseDrag removes the binding
            // at the same index, so the two calls pair up on the same control.
            displayClientControl.BindMouse(this, 0, MouseButtons.Left);
        }

        /// <param name="displayClientControl"></param>
        public void UnbindMouseDrag(DisplayClientControl displayClientControl)
        {
            displayClientControl.UnbindMouse(this, 0);
        }

        public bool IsAreaInSelection
        {
            get
            {
                return this.areaSelection != null;
            }
        }

        /// <summary>
        /// System.Windows.Point compares by value, so setting the same coordinates again does not
        /// repaint; the same holds for the other two alignment points.
        /// </summary>
        public System.Windows.Point AlignmentPoint3
        {
            get
            {
                return this.alignmentPoint3;
            }
            set
            {
                if (this.alignmentPoint3 != value)
                {
                    this.alignmentPoint3 = value;
                    this.Invalidate();
                }
            }
        }

        public System.Windows.Point AlignmentPoint2
        {
            get
            {
                return this.alignmentPoint2;
            }
            set
            {
                if (this.alignmentPoint2 != value)
                {
                    this.alignmentPoint2 = value;
                    this.Invalidate();
                }
            }
        }

        public System.Windows.Point AlignmentPoint1
        {
            get
            {
                return this.alignmentPoint1;
            }
            set
            {
                if (this.alignmentPoint1 != value)
                {
                    this.alignmentPoint1 = value;
                    this.Invalidate();
                }
            }
        }

        public bool AlignmentModeEnabled
        {
            get
            {
                return this.alignmentModeEnabled;
            }
            set
            {
                if (this.alignmentModeEnabled != value)
                {
                    this.alignmentModeEnabled = value;
                    this.Invalidate();
                }
            }
        }

        public bool AlignmentPoint1Enabled
        {
            get
            {
                return this.alignmentPoint1Enabled;
            }
            set
            {
                if (this.alignmentPoint1Enabled != value)
                {
                    this.alignmentPoint1Enabled = value;
                    this.Invalidate();
                }
            }

        }

        public bool AlignmentPoint2Enabled
        {
            get
            {
                return this.alignmentPoint2Enabled;
            }
            set
            {
                if (this.alignmentPoint2Enabled != value)
                {
                    this.alignmentPoint2Enabled = value;
                    this.Invalidate();
                }
            }
        }

        public bool AlignmentPoint3Enabled
        {
            get
            {
                return this.alignmentPoint3Enabled;
            }
            set
            {
                if (this.alignmentPoint3Enabled != value)
                {
                    this.alignmentPoint3Enabled = value;
                    this.Invalidate();
                }
            }
        }


        public bool SelectedTileCrosshairEnabled
        {
            get
            {
                return this.selectedTileCrosshairEnabled;
            }
            set
            {
                if (this.selectedTileCrosshairEnabled != value)
                {
                    this.selectedTileCrosshairEnabled = value;
                    this.Invalidate();
                }
            }
        }

        public IList<ILayer> LayerIgnoreList
        {
            get
            {
                return this.layerIgnoreList;
            }
            set
            {
                // Compared by reference, like Data. Adding or removing layers in the current list
                // does not repaint, but OnSetCursor still sees the change on its next call.
                if (this.layerIgnoreList != value)
                {
                    this.layerIgnoreList = value;
                    this.Invalidate();
                }
            }
        }

        public Rendario.Applications.SAL.Limits<Rendario.Applications.SAL.Position>? StageLimits
        {
            get
            {
                return this.stageLimits;
            }
            set
            {
                // Nullable Equals treats two nulls as equal, and a null versus a value as
                // different. Clearing limits that were set therefore repaints once, and clearing
                // them again does nothing.
                if (!this.stageLimits.Equals(value))
                {
                    this.stageLimits = value;
                    this.Invalidate();
                }
            }
        }

        public bool HideStage
        {
            get
            {
                return this.hideStage;
            }
            set
            {
                if (this.hideStage != value)
                {
                    this.hideStage = value;
                    this.Invalidate();
                }
            }
        }


        public bool HideAllAnnotations
        {
            get
            {
                return this.hideAllAnnotations;
            }
            set
            {
                if (this.hideAllAnnotations != value)
                {
                    this.hideAllAnnotations = value;
                    this.Invalidate();
                }
            }
        }

        public bool ShowAnnotationsOnTop
        {
            get
            {
                return this.showAnnotationsOnTop;
            }
            set
            {
                if (this.showAnnotationsOnTop != value)
                {
                    this.showAnnotationsOnTop = value;
                    this.Invalidate();
                }
            }
        }

        public bool HideScaleBar
        {
            get
            {
                return this.hideScaleBar;
            }
            set
            {
                if (this.hideScaleBar != value)
                {
                    this.hideScaleBar = value;
                    this.Invalidate();
                }
            }
        }

        public bool OfflineDrawing
        {
            get
            {
                return this.offlineDrawing;
            }
            set
            {
                if (this.offlineDrawing != value)
                {
                    this.offlineDrawing = value;
                    this.Invalidate();
                }
            }
        }

        public Rectangle WholeClientRect
        {
            get
            {
                return this.wholeClientRect;
            }
            set
            {
                if (this.wholeClientRect != value)
                {
                    this.wholeClientRect = value;
                    this.Invalidate();
                }
            }
        }

        public IPluginContainer PluginContainer
        {
            get
            {
                return this.pluginContainer;
            }
            set
            {
                // Stored without Invalidate, so swapping the plugin container does not by itself
                // cause a repaint.
                if (this.pluginContainer != value)
                {
                    this.pluginContainer = value;
                }
            }
        }

        private void ViewerObjectsService_CursorGraphicsChanged(object sender, EventArgs e)
        {
            // Copies the service's current cursor graphics. When the service has none, the stage
            // point graphic is emptied as well, so nothing from the previous cursor remains.
            cursorGraphics = viewerObjectsService.CursorGraphics;

            if (cursorGraphics == null)
            {
                stagePointGraphic.Clear();
            }

            this.Invalidate();
        }

        private void viewerObjectsService_SomethingChanged(object sender, EventArgs e)
        {
            // Any change reported by the viewer objects service simply repaints the whole layer.
            Invalidate();
        }

        private bool Use360ScanRotationFormat
        {
            get
            {
                // False when no viewer settings are attached.
                return this.viewerSettings != null && this.viewerSettings.Use360ScanRotationFormat;
            }
        }

        /// <summary>
        /// Builds the annotation font lazily. It is rebuilt only when the bold, family, size or
        /// italic settings no longer match the cached instance, so repeated reads return the same
        /// Font object.
        /// </summary>
        private Font GlobalAnnotationFont
        {
            get
            {
                try
                {
                    // Font.Size is a float and FontSize is an int, so sizes are compared within
                    // 0.01 instead of exactly; for example, a cached 12.0 matches a FontSize of
                    // 12.
                    if (this.globalAnnotationFont == null
                        || this.globalAnnotationFont.Bold != BoldText
                        || !this.globalAnnotationFont.FontFamily.Equals(FontFamily)
                        || !this.globalAnnotationFont.Size.FloatEqualsWithDelta(this.FontSize, 0.01f)
                        || this.globalAnnotationFont.Italic != ItalicText)
                    {
                        // Regular is zero, so the OR yields Regular, Bold, Italic or Bold|Italic;
                        // with BoldText and ItalicText both true it gives Bold|Italic.
                        FontStyle fontStyle = (BoldText ? FontStyle.Bold : FontStyle.Regular) | (ItalicText ? FontStyle.Italic : FontStyle.Regular);
                        this.globalAnnotationFont = new Font(FontFamily, FontSize, fontStyle, System.Drawing.GraphicsUnit.Pixel);
                    }
                }
                catch
                {
                    // Any exception while comparing or creating the font falls back to 14-pixel
                    // regular Times New Roman. A null FontFamily is one example, because the Font
                    // constructor rejects a null family. The next read compares the settings
                    // against this fallback again.
                    this.globalAnnotationFont = new Font(new FontFamily("Times New Roman"), 14, FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
                }

                return this.globalAnnotationFont;
            }
        }

        public int FontSize
        {
            get
            {
                return fontSize;
            }
            set
            {
                if (this.fontSize != value)
                {
                    this.fontSize = value;
                    this.Invalidate(true);
                }
            }
        }

        public FontFamily FontFamily
        {
            get
            {
                return fontFamily;
            }
            set
            {
                if (fontFamily != value)
                {
                    this.fontFamily = value;
                    this.Invalidate(true);
                }
            }
        }

        public bool BoldText
        {
            get
            {
                return this.boldText;
            }
            set
            {
                if (this.boldText != value)
                {
                    this.boldText = value;
                    this.Invalidate(true);
                }
            }
        }

        public bool ItalicText
        {
            get
            {
                return this.italicText;
            }
            set
            {
                if (this.italicText != value)
                {
                    this.italicText = value;
                    this.Invalidate(true);
                }
            }
        }

        public FovRectangle HighlightFov
        {
            get
            {
                return this.highlightFov;
            }
            set
            {
                if (this.highlightFov != value)
                {
                    this.highlightFov = value;

                    // A repaint is requested only when ImageDataCacheEnabled is true, and then
                    // only for the highlighted FOV content. With the cache disabled, the new value
                    // is stored but this setter asks for no repaint.
                    if (this.ImageDataCacheEnabled)
                    {
                        this.Invalidate(InvalidatedContent.HighlightFov, false);
                    }
                }
            }
        }

        /// <summary>
        /// Only code in the same assembly can change this flag. It decides whether HighlightFov
        /// changes lead to a targeted repaint.
        /// </summary>
        public bool ImageDataCacheEnabled { get; internal set; }


        public void ClearRuler()
        {
            this.activeRuler = null;
            this.Invalidate();
        }

        public void ClearLine()
        {
            this.activeLine = null;
            this.Invalidate();
        }

        // This will only clear the angle measurement when only part of the measurement has been made.
        public void ClearAngleMeasurementIfIncomplete()
        {
            if (this.angleMeasureDefinition != null && this.angleMeasureCounter > 0)
            {
                this.ClearAngleMeasurement();
            }
        }

        public void ClearAngleMeasurement()
        {
            // Resets the counter to 0 together with the definition, which is the state that
            // ClearAngleMeasurementIfIncomplete treats as nothing to clear.
            this.angleMeasureDefinition = null;
            this.angleMeasureCounter = 0;
            this.Invalidate();
        }

        public void ClearFreeHand()
        {
            // Empties the existing point list in place instead of replacing it.
            this.freeHandDrawPoints.Clear();
            this.Invalidate();
        }




        /// <summary>
        /// Builds the gray level to color mapping for the given color maps
        /// </summary>
        /// <param name="colorDatas"></param>
        /// <returns></returns>
        public static System.Drawing.Imaging.ColorMap[] GenerateColorMap(IList<Rendario.Applications.Perseus.Project.ColorMap> colorDatas)
        {
            // Keyed by each gray level's color, so maps that overlap land on the same entry and
            // are blended instead of duplicated.
            var colorTable = new Dictionary<Color, System.Drawing.Imaging.ColorMap>();
            foreach (var colorData in colorDatas)
            {
                bool isSolidColor = colorData.IsSolid;
                // Walks gray levels 0 through 254 for each map, in the order the maps are listed.
                for (int i = 0; i < 255; i++)
                {
                    // check if we are in range
                    if ((i >= colorData.UserMinPixelIntensity && i <= colorData.UserMaxPixelIntensity)
                        || ((colorData.UserMinPixelIntensity > colorData.UserMaxPixelIntensity)
                            && (  (i > colorData.UserMinPixelIntensity)
                                || (i < colorData.UserMaxPixelIntensity)
                               ) ))
                    {
                        // A map covers i when i lies in the range from min to max. When min
                        // exceeds max the range wraps: min 200 and max 50 cover 0-49 and 201-254,
                        // with both endpoints left out.
                        Color key = Color.FromArgb(i, i, i);
                        Color newColor;
                        if (colorTable.ContainsKey(key))
                        {
                            // A level already colored by an earlier map is averaged with this
                            // map's tint, so later maps weigh more. With three overlapping maps,
                            // the third contributes half and the first two a quarter each.
                            newColor = Join(colorTable[key].NewColor, Tint(key, ConvertColor(colorData.Color), isSolidColor));
                        }
                        else
                        {
                            newColor = Tint(key, ConvertColor(colorData.Color), isSolidColor);
                        }
                        // Overwrites the entry, so the dictionary holds one mapping per gray
                        // level.
                        colorTable[key] = new System.Drawing.Imaging.ColorMap { OldColor = key, NewColor = newColor };
                    }
                }
            }

            // Gray levels that no map covers get no entry in the returned array, and the entry
            // order follows the dictionary.
            return new List<System.Drawing.Imaging.ColorMap>(colorTable.Values).ToArray();
        }

        private static Color ConvertColor(System.Windows.Media.Color color)
        {
            // Copies all four channels from the WPF color into a GDI+ color, alpha included.
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private static Color Tint(Color source, Color tint, bool isSolid)
        {
            //Transparent
            if (tint == Color.Transparent)
            {
                return Color.Transparent;
            }

            // A solid map replaces the gray level with the tint itself, including the tint's
            // alpha.
            if (isSolid)
            {
                return tint;
            }
            else
            {
                // Otherwise each channel scales the tint by the gray level's brightness, and the
                // result is opaque. For example, gray 128 with tint (255, 0, 200) gives (128, 0,
                // 100), because 128 / 255 × 200 rounds to 100.
                return Color.FromArgb(
                    Convert.ToInt16(((double)source.R / 255) * tint.R),
                    Convert.ToInt16(((double)source.G / 255) * tint.G),
                    Convert.ToInt16(((double)source.B / 255) * tint.B));
            }
        }

        private static Color Join(Color source, Color tint)
        {
            if (tint == Color.Transparent)
            {
                return Color.Transparent;
            }

            // Averages each channel, alpha included, using integer division; opaque (255, 0, 0)
            // and opaque (0, 0, 255) give opaque (127, 0, 127).
            int r = (source.R + tint.R) / 2;
            int g = (source.G + tint.G) / 2;
            int b = (source.B + tint.B) / 2;
            return Color.FromArgb((source.A + tint.A) / 2, r, g, b);
        }
        private static bool CompareRGB(Color left, Color right)
        {
            // Ignores alpha, so two colors that differ only in transparency compare equal.
            return left.R == right.R && left.G == right.G && left.B == right.B;
        }

        #region Private nested classes

        /// <summary>
        /// A two-point measurement whose length is computed from the raw coordinate values.
        /// </summary>
        private class RulerDefinition
        {
            public PointLength PointA { get; set; }
            public PointLength PointB { get; set; }

            public Length Distance
            {
                get
                {
                    // Pythagorean distance on the raw values, labeled as meters; points (0, 0) and
                    // (3, 4) give 5 m.
                    double a2 = Math.Pow(PointB.X.RawValue - PointA.X.RawValue, 2);
                    double b2 = Math.Pow(PointB.Y.RawValue - PointA.Y.RawValue, 2);
                    return new Length(Math.Sqrt(a2 + b2), LinearUnit.Meters);
                }
            }
        }

        /// <summary>
        /// Plain data for a named, colored line between two points, with no behavior of its own.
        /// </summary>
        private class LineDefinition
        {
            public PointLength PointA { get; set; }
            public PointLength PointB { get; set; }
            public Color Color { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// A three-point angle measurement with its vertex at PointB; RulerAB and RulerBC expose
        /// the two arms as rulers.
        /// </summary>
        private class AngleMeasureDefinition
        {
            public PointLength PointA { get; set; }
            public PointLength PointB { get; set; }
            public PointLength PointC { get; set; }

            /// <summary>
            /// Returns a new RulerDefinition on each read, so editing the returned ruler does not
            /// change this measurement.
            /// </summary>
            public RulerDefinition RulerAB
            {
                get
                {
                    return new RulerDefinition { PointA = this.PointA, PointB = this.PointB };
                }
            }

            public RulerDefinition RulerBC
            {
                get
                {
                    return new RulerDefinition { PointA = this.PointB, PointB = this.PointC };
                }
            }

            public Angle BMeasuredAngle
            {
                get
                {
                    // Throws while any of the three points is missing, so the angle can be read
                    // only once the measurement is complete.
                    if (this.PointA == null || this.PointB == null || this.PointC == null)
                    {
                        throw new InvalidOperationException("Point A, B or C are not defined.");
                    }
                    // Both vectors start at the vertex B and point toward A and C.
                    Vector vectorBA = new Vector { X = PointA.X.RawValue - PointB.X.RawValue, Y = PointA.Y.RawValue - PointB.Y.RawValue };
                    Vector vectorBC = new Vector { X = PointC.X.RawValue - PointB.X.RawValue, Y = PointC.Y.RawValue - PointB.Y.RawValue };

                    // Vector.AngleBetween gives a signed angle in degrees from BA to BC, in the
                    // range -180 to 180. A at (1, 0), B at (0, 0) and C at (0, 1) give 90, and
                    // moving C to (0, -1) gives -90.
                    return new Angle(Vector.AngleBetween(vectorBA, vectorBC), AngleUnit.Degrees);
                }
            }
        }

        /// <summary>
        /// Pairs a cached GraphicsPath with an optional fill color; disposing the entry disposes
        /// its path.
        /// </summary>
        private class VectorPathEntry : IDisposable
        {
            public GraphicsPath GraphicsPath { get; set; }
            public Color? FillColor { get; set; }

            #region IDisposable Support
            private bool disposedValue = false;

            protected virtual void Dispose(bool disposing)
            {
                // disposedValue makes repeated Dispose calls do nothing after the first one.
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        // The path is released only on the disposing path, and a null path is
                        // skipped.
                        this.GraphicsPath?.Dispose();
                    }
                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion
        }

        /// <summary>
        /// Static, so every DrawingLayer in the process shares one path cache and one lock object.
        /// Each entry owns its GraphicsPath.
        /// </summary>
        private static Dictionary<VectorPath, VectorPathEntry> pathCache = new Dictionary<VectorPath, VectorPathEntry>();
        private static object cacheLock = new object();

        // static pens
        private static readonly Pen newTilesPen = Pens.CadetBlue;
        private static readonly Color newTilesColor = Color.CadetBlue;
        private static readonly Color selectedLayerOutlineColor = Color.Lime;
        private static readonly Color resizeOutlineColor = Color.Cyan;

        /// <summary>
        /// Members of Pens and Brushes are shared system objects, so these fields and newTilesPen
        /// must not be disposed or modified.
        /// </summary>
        private static readonly Pen wdMarkerPen = Pens.AliceBlue;
        private static readonly Brush wdLabelBrush = Brushes.AliceBlue;

        /// <summary>
        /// Static, so a single 3-pixel black pen is shared by all instances.
        /// </summary>
        private static readonly Pen borderPen = new Pen(Brushes.Black, 3);

        /// <summary>
        /// A fixed ring of preallocated square bitmaps for one zoom size, with two dictionaries
        /// that map a layer Guid to a slot and a slot back to its Guid. Once every slot is used,
        /// allocation reuses the oldest slot and evicts the Guid stored there.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("ZoomSize:{ZoomSize}, MaxItems:{ItemCount}, FloatingIndex:{floatingIndex}")]
        private class SmallImageCacheLevel
        {
            public SmallImageCacheLevel(int itemCapacity, int zoomSize)
            {
                this.ZoomSize = zoomSize;
                this.ItemCount = itemCapacity;
                this.cache = new Bitmap[itemCapacity];
                this.guidDictionary = new Dictionary<Guid, int>(itemCapacity);
                this.indexDictionary = new Dictionary<int, Guid>(itemCapacity);

                // All bitmaps are created up front, so the whole level's memory is taken at
                // construction; 127 slots of 256 × 256 at 4 bytes per pixel take about 33 MB.
                for (int i = 0; i < itemCapacity; i++)
                {
                    Bitmap bmp = new Bitmap(zoomSize, zoomSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    this.cache[i] = bmp;
                }
            }

            public Bitmap AllocateCacheRecord(Guid guid)
            {
                Guid cachedGuid;

                lock (this.cache)
                {
                    // A level with zero capacity hands out nothing, and StoreImage then skips
                    // drawing and returns null.
                    if (this.cache.Length == 0)
                    {
                        return null;
                    }

                    // The slot at floatingIndex is handed out whether or not it is in use, which
                    // makes this a first-in, first-out ring.
                    Bitmap curentBitmap = this.cache[this.floatingIndex];

                    // Evicts the Guid that owned this slot, so the two dictionaries stay exact
                    // inverses of each other.
                    if (this.indexDictionary.TryGetValue(this.floatingIndex, out cachedGuid))
                    {
                        this.guidDictionary.Remove(cachedGuid);
                        this.indexDictionary.Remove(this.floatingIndex);
                    }

                    // Add throws if guid already owns another slot, so callers must check
                    // GetCachedRecord first, as both callers of StoreImage do.
                    this.guidDictionary.Add(guid, this.floatingIndex);
                    this.indexDictionary.Add(this.floatingIndex, guid);

                    // Wraps the index: with 3 slots, allocations go to slots 0, 1, 2 and then 0
                    // again, so the fourth allocation evicts the first.
                    if (++this.floatingIndex == this.ItemCount)
                    {
                        this.floatingIndex = 0;
                    }
                    // The returned bitmap stays owned by the level and is drawn over when the ring
                    // comes back to this slot, so callers must not dispose it.
                    return curentBitmap;
                }
            }

            public Bitmap GetCachedRecord(Guid guid)
            {
                lock (this.cache)
                {
                    int cacheIndex;
                    // Returns null for a Guid that was never stored here or that has since been
                    // evicted.
                    if (this.guidDictionary.TryGetValue(guid, out cacheIndex))
                    {
                        return this.cache[cacheIndex];
                    }
                    return null;
                }
            }

            /// <summary>
            /// Forgets every mapping and restarts the ring at slot 0, but keeps the bitmaps, whose
            /// old pixels remain until their slots are drawn into again.
            /// </summary>
            public void Clear()
            {
                lock(this.cache)
                {
                    this.floatingIndex = 0;
                    this.indexDictionary.Clear();
                    this.guidDictionary.Clear();
                }
            }

            /// <summary>
            /// The next slot AllocateCacheRecord hands out; it stays below ItemCount whenever
            /// ItemCount is positive.
            /// </summary>
            private int floatingIndex;
            public int ItemCount;
            public int ZoomSize;
            private Bitmap[] cache;
            /// <summary>
            /// These two maps are only changed together, under the lock on cache.
            /// </summary>
            private Dictionary<int, Guid> indexDictionary;
            private Dictionary<Guid, int> guidDictionary;
        }

        /// <summary>
        /// Splits a memory budget across zoom levels whose sizes halve from maxZoomSize. It serves
        /// scaled images by rounding a requested size up to a power of two and clamping it to the
        /// available levels.
        /// </summary>
        private class SmallImageCache
        {
            public SmallImageCache(long size, int zoomLevels, int maxZoomSize)
            {
                // For example, a size of 64 gives 67,108,864 bytes.
                this.totalSize = size * 1048576; // size of cache in bytes [MB]
                this.maxZoomSize = maxZoomSize;
                this.cachedLevels = new Dictionary<int, SmallImageCacheLevel>(zoomLevels);
                var remainingSize = this.totalSize;
                for (int i = 0; i < zoomLevels; i++)
                {
                    // Each level takes half of what is left, and the last level takes all the
                    // rest. With 64 MB, 3 levels and maxZoomSize 256: level 256 gets 33,554,432
                    // bytes (127 slots), level 128 gets 16,843,264 bytes (253 slots), and level 64
                    // gets the remaining 16,846,848 bytes (967 slots).
                    double levelSize = i == zoomLevels - 1 ? remainingSize : remainingSize / 2d;
                    // The dictionary key is this size. If maxZoomSize is not a power of two, for
                    // example 300 with keys 300, 150 and 75, a rounded request such as 128 matches
                    // no key except at the two clamps.
                    var zoomSize = maxZoomSize / (int)Math.Pow(2, i);
                    // Each slot costs four bytes per pixel plus 1024 bytes; a 256-pixel slot costs
                    // 262,144 + 1024 = 263,168 bytes.
                    var smoothingOverhead = zoomSize * zoomSize * sizeof(uint);

                    int itemCapacity = ((int)levelSize) / (smoothingOverhead + 1024);

                    this.cachedLevels[zoomSize] = new SmallImageCacheLevel(itemCapacity, zoomSize);
                    // Subtracts only what the slots actually use, so the rounding remainder
                    // carries over to the next level.
                    remainingSize -= itemCapacity * (smoothingOverhead + 1024);
                    // After the loop, minZoomSize holds the size of the last and smallest level.
                    this.minZoomSize = zoomSize;
                }
            }

            /// <summary>
            /// Stores each of the first ItemCount layers into every level where that layer is not
            /// yet cached. Layers past a level's capacity are not precached at that level: with 300
            /// layers, a 253-slot level receives only the first 253.
            /// </summary>
            public void PrecacheImages(IList<ImageLayer> imageLayers)
            {
                lock (this.cachedLevels)
                {
                    foreach (var cachedLevel in this.cachedLevels.Values)
                    {
                        for (int il = 0; il < cachedLevel.ItemCount && il < imageLayers.Count; il++)
                        {
                            if (cachedLevel.GetCachedRecord(imageLayers[il].Guid) == null)
                            {
                                this.StoreImage(cachedLevel, imageLayers[il]);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the layer's scaled image from the level that matches the rounded size, and
            /// renders it into the next ring slot on a miss. Returns null when the rounded size is
            /// not a level key or when the level has no slots.
            /// </summary>
            public Image GetImage(ImageLayer imageLayer, int requestedSize)
            {
                Bitmap result;
                // A single lock on cachedLevels covers rounding, lookup and storing, and
                // PrecacheImages takes the same lock, so these calls cannot store the same layer
                // at the same time.
                lock (this.cachedLevels)
                {
                    // A request of 100 rounds to 128; with levels 256, 128 and 64, a request of 20
                    // rounds to 32 and is clamped up to 64.
                    var zoomedSize = this.GetZoomedSize(requestedSize);
                    SmallImageCacheLevel targetedLevel;
                    if (!this.cachedLevels.TryGetValue(zoomedSize, out targetedLevel))
                    {
                        return null;
                    }

                    result = targetedLevel.GetCachedRecord(imageLayer.Guid);
                    if (result == null)
                    {
                        // A miss renders the image now, which may evict the oldest entry at this
                        // level.
                        result = this.StoreImage(targetedLevel, imageLayer);
                    }
                }
                return result;
            }

            /// <summary>
            /// Takes the next ring slot and draws the layer image into its top-left corner. The
            /// image is scaled so its longer side equals the level size, keeping the aspect ratio.
            /// </summary>
            private Bitmap StoreImage(SmallImageCacheLevel cachedLevel, ImageLayer imageLayer)
            {
                Bitmap target = cachedLevel.AllocateCacheRecord(imageLayer.Guid);
                if (target != null)
                {
                    int zoomHeight, zoomWidth;
                    // A 400 × 200 image at level 128 has proportion 0.5 and is drawn at 128 × 64;
                    // a 200 × 400 image is drawn at 64 × 128.
                    var proportion = (double)imageLayer.Image.Height / imageLayer.Image.Width;
                    if (proportion > 1)
                    {
                        zoomHeight = cachedLevel.ZoomSize;
                        zoomWidth = (int)(zoomHeight / proportion);
                    }
                    else
                    {
                        zoomWidth = cachedLevel.ZoomSize;
                        zoomHeight = (int)(zoomWidth * proportion);
                    }

                    // The Graphics object is disposed right after drawing, while the bitmap itself
                    // stays in the level.
                    using (Graphics graphics = Graphics.FromImage(target))
                    {
                        // Set the appropriate hi quality modes
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                        // The source rectangle is the whole image, measured in pixels.
                        graphics.DrawImage(imageLayer.Image, new Rectangle(0, 0, zoomWidth, zoomHeight), new RectangleF(0, 0, imageLayer.Image.Width, imageLayer.Image.Height), GraphicsUnit.Pixel);
                    }
                }
                return target;
            }

            /// <summary>
            /// Clears the mappings on every level; the preallocated bitmaps are kept for reuse.
            /// </summary>
            public void ClearCache()
            {
                lock (this.cachedLevels)
                {
                    foreach (var cacheLevel in this.cachedLevels.Values)
                    {
                        cacheLevel.Clear();
                    }
                }
            }

            /// <summary>
            /// Rounds up to a power of two and then clamps the result to the range from minZoomSize
            /// to maxZoomSize; an input of 0 rounds to 0 and is clamped up to minZoomSize.
            /// </summary>
            private int GetZoomedSize(int requestedSize)
            {
                var predictedSize = GetNearestHigherPower2(requestedSize);

                if (predictedSize < this.minZoomSize)
                {
                    return this.minZoomSize;
                }
                else if (predictedSize > this.maxZoomSize)
                {
                    return this.maxZoomSize;
                }
                return predictedSize;
            }

            /// <summary>
            /// Rounds up by bit smearing. For 100: subtracting one gives 99, setting every bit
            /// below the highest one gives 127, and adding one gives 128. An exact power such as
            /// 128 returns itself, and 0 returns 0.
            /// </summary>
            private int GetNearestHigherPower2(int value)
            {
                // Subtracting one first is what keeps exact powers of two unchanged.
                value--;
                value |= value >> 1;
                value |= value >> 2;
                value |= value >> 4;
                value |= value >> 8;
                value |= value >> 16;
                value++;
                return value;
            }

            private Dictionary<int, SmallImageCacheLevel> cachedLevels;
            private long totalSize;
            private int minZoomSize;
            private int maxZoomSize;
        }

        /// <summary>
        /// The rectangle, shape and purpose of a selection; Draw outlines it with the pen the
        /// caller passes in.
        /// </summary>
        private class AreaSelection
        {
            public Rectangle Rectangle;
            public Shapes Shape;
            public Operations Operation;

            public void Draw(Graphics graphics, Pen pen)
            {
                // Only the exact Rectangle.Empty, with all four values zero, is skipped; a
                // zero-size rectangle at any other location is still drawn.
                if (!Rectangle.Empty.Equals(this.Rectangle))
                {
                    Rectangle r = DrawingLayer.NormalizeRectangle(this.Rectangle);

                    switch (this.Shape)
                    {
                        case Shapes.Rectangle:
                            graphics.DrawRectangle(pen, r);
                            break;

                        case Shapes.Ellipse:
                            graphics.DrawEllipse(pen, r);
                            break;
                    }
                }
            }

            public enum Shapes
            {
                Rectangle,
                Ellipse
            }

            public enum Operations
            {
                AreaSelection,
                CreateTiles,
                CreateAnnotation
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Every value is fixed at construction except Success, which starts false and is the only
        /// value a receiver can set.
        /// </summary>
        public class ResizeTileLayerEventArgs : EventArgs
        {
            public ResizeTileLayerEventArgs(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
            {
                this.TileLayer = tileLayer;
                this.TotalFieldSize = totalFieldSize;
                this.Left = left;
                this.Up = up;
                this.Success = false;
            }

            public TileLayer TileLayer { get; private set; }
            public SizeLength TotalFieldSize { get; private set; }
            public bool Left { get; private set; }
            public bool Up { get; private set; }
            public bool Success { get; set; }
        }

        /// <summary>
        /// A mutable carrier for a drawn annotation's size and origin, together with the viewer
        /// rotation.
        /// </summary>
        public class AnnotationDrawnEventArgs : EventArgs
        {
            public SizeLength Size { get; set; }
            public PointD Origin { get; set; }
            public Angle ViewerRotation { get; set; }
        }

        public partial class MeasurementDrawnEventArgs : EventArgs
        {
            /// <summary>
            /// Points is stored by reference, so receivers see the same list the sender passed in.
            /// </summary>
            public MeasurementType Measurement { get; set; }
            public IList<PointLength> Points { get; set; }
            public Angle ViewerRotation { get; set; }
        }
        #endregion

        void IDisposable.Dispose()
        {
            // This goes through the virtual Dispose, so the override below also unhooks event
            // handlers on this path.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected override void Dispose(bool disposing)
        {
            // The override unhooks events and then calls the base Dispose, so base resources are
            // released on every dispose path.
            if (disposing)
            {
                this.UnhookFromEvents();
            }
            base.Dispose(disposing);
        }
    }
}
