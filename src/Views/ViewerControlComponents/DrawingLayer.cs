/*
 * Part of the DrawingLayer class: it holds the pens, brushes, tile colors and interaction state
 * the viewer's drawing code uses, and it controls when the layer repaints. The constructor sets up
 * a one-shot 300 ms timer and, for the first instance only, a static small image cache sized from
 * app settings. Initialize subscribes to service events and UnhookFromEvents removes the same
 * handlers. Invalidate moves each repaint request onto the UI dispatcher and respects
 * SuspendDrawing. Draw paints at normal quality and then starts the timer, so a quiet period
 * produces one more pass at high quality.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Imaging.DisplayClient;
using Maps.Common.Services;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces.Services;
using Maps.UI.ViewModels;
using FlowDirection = System.Windows.FlowDirection;
using Locations = Rendario.Applications.Perseus.Project.Locations;
using Brushes = System.Drawing.Brushes;
using Maps.Common.Various;
using Rendario.Applications.Perseus.Project.Annotations;
using Font = System.Drawing.Font;
using Rendario.Applications.Perseus.ProcessingManager;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.SAL;
using Rendario.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Stitching.Types;
using Maps.Plugins.Services;
using Maps.UI.Views.Controls;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces.Annotations.Types;
using FontStyle = System.Drawing.FontStyle;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Maps.Common.Various.ColorConversion;
using System.ComponentModel;
using System.Timers;
using WindowsDragDrop = System.Windows.DragDrop;
using Maps.LoggingService;
using Rendario.Applications.Perseus.HolderManager;

namespace Maps.UI.Views.ViewerControlComponents
{
    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        // you can't draw a pen with a 0 width
        private const float ZeroPenWidth = .000000000001f;

        /// <summary>
        /// Ids of layer objects that are meant to be painted above the rest.
        /// </summary>
        private IList<Guid> drawOnTopLayerObjectList = new List<Guid>();

        private AngleMeasureDefinition angleMeasureDefinition;
        /// <summary>
        /// Angle measurement state: the arc distance is 100 by default, the counter numbers
        /// successive angle measures, and the factor is the minimum used when sizing measurements.
        /// </summary>
        private int angleArcDistance = 100;
        private int angleMeasureCounter;
        private double minMeasurementFactor = 3.5;

        /// <summary>
        /// Set to true only by the timer's Elapsed handler; Draw reads it for one pass and then
        /// clears it.
        /// </summary>
        private bool drawHighQuality = false;

        /// <summary>
        /// One-shot timer (AutoReset false) that asks for a high quality redraw after 300 ms
        /// without a new Draw.
        /// </summary>
        private System.Timers.Timer highQualityDrawTimer;

        /// <summary>
        /// Default tile status and edge colors; InitializeColors can replace all but the
        /// auto-function color with named colors from app settings.
        /// </summary>
        private Color TileStatusQueued = Color.Yellow;
        private Color TileStatusDisabled = Color.Gray;
        private Color TileStatusAlignedNone = Color.GreenYellow;
        private Color TileStatusAlignedGood = Color.Green;
        private Color TileStatusSelectedForAutoFunction = Color.DodgerBlue;
        private Color TileEdgeGoodToBad = Color.Red;
        private Color TileEdgeBadToBad = Color.DarkRed;
        private Color TileEdgeGoodToGood = Color.Transparent;
        /// <summary>
        /// Transform used for normal drawing; the second transform is optional and
        /// WholeViewportTransform falls back to this one when it is null.
        /// </summary>
        private readonly ViewportTransform viewportTransform;
        private readonly ViewportTransform wholeViewportTransform;
        private Bitmap imageDataCacheBitmap;
        private readonly System.Drawing.Pen highlightFovPen = new(System.Drawing.Color.Yellow, 2);
        private readonly Dispatcher uiThreadDispatcher;
        /// <summary>
        /// Set to clamp wrap mode in the constructor; useImageAttributes decides whether drawing
        /// code applies it.
        /// </summary>
        private readonly System.Drawing.Imaging.ImageAttributes imageAttributes = new();
        private bool useImageAttributes;
        /// <summary>
        /// These static fields are shared by every DrawingLayer instance and are filled in by the
        /// first constructor that finds the cache null.
        /// </summary>
        private static SmallImageCache smallImageCache;
        private static long smallImageCacheSize;
        private static int smallImageCacheLevels;
        private static int maxSmallImageZoomedWidth;
        private List<PointLength> freeHandDrawPoints = new List<PointLength>();
        private System.Drawing.Pen alignmentLinePen = new(System.Drawing.Color.Cyan, 1);
        private System.Drawing.Pen alignmentLine2Pen = new(System.Drawing.Color.Magenta, 1);
        private System.Drawing.Pen alignmentPoint1Pen = new(System.Drawing.Color.Lime, 2);
        private System.Drawing.Pen alignmentPoint2Pen = new(System.Drawing.Color.Cyan, 2);
        private System.Drawing.Pen alignmentPoint3Pen = new(System.Drawing.Color.Magenta, 2);
        private System.Drawing.Pen alignmentPoint1CrossPen = new(System.Drawing.Color.Lime, 1);
        private System.Drawing.Pen alignmentPoint2CrossPen = new(System.Drawing.Color.Cyan, 1);
        private System.Drawing.Pen alignmentPoint3CrossPen = new(System.Drawing.Color.Magenta, 1);
        private System.Drawing.Brush layerCaptionBrush = new SolidBrush(System.Drawing.Color.Black);
        private ScalebarDrawingTools scalebarDrawingTools = new ScalebarDrawingTools();
        private Brush RotationTextBrush = new SolidBrush(System.Drawing.Color.White);
        private Brush RotationTextOutlineBrush = new SolidBrush(System.Drawing.Color.Black);
        private Brush ScanRotationTextBrush = new SolidBrush(System.Drawing.Color.Lime);
        private Pen ScanRotationDialPen = new(System.Drawing.Color.Lime, 1);
        private List<System.Drawing.Point> stagePointGraphic = new List<System.Drawing.Point>();

        private const int MaxVisiblePixel = 7;
        private const int DragHandleDiameter = 15;
        private Functions? currentInteractionFunction;
        private bool ignoreGridLines;
        private const int AlignmentPointCircleRadius = 16;
        private System.Drawing.Font rotationControlFont;
        private const int headerPaddingPixels = 6;
        private bool highlightSubregion;
        private const int RulerEndPointSize = 5;
        private const int wdMarkerSize = 10;
        private const int positionCrossSize = 5;
        private System.Drawing.Pen areaSelectionPen;
        private System.Drawing.SolidBrush fovTextBgBrush;
        private System.Drawing.Pen stagePositionPen;
        private System.Drawing.Pen stagePositionInvalidPen;
        private System.Drawing.Pen stagePositionDisabledPen;
        private System.Drawing.SolidBrush labelBackgroundBrush;
        private System.Drawing.Pen labelBackgroundEdgePen;
        private System.Drawing.SolidBrush labelBrush;
        private System.Drawing.Pen centerCrossPen;
        private System.Drawing.Pen stageDiameterPen;
        private System.Drawing.Pen rotationDialPen;
        private System.Drawing.Pen rotationDialOutlinePen;
        private DragHandler currentDrag;
        private AreaSelection areaSelection;
        private RulerDefinition activeRuler;
        private LineDefinition activeLine;
        private Rendario.Applications.Perseus.Project.ILayer activeLayer;
        /// <summary>
        /// Public delegate fields rather than events, so any holder can assign or invoke them
        /// directly.
        /// </summary>
        public EventHandler<FreeHandSelectionEventArgs> FreeHandAreaSelected;
        public EventHandler<FreeHandSelectionEventArgs> FreeHandSelected;
        public EventHandler<ViewerStagePositionEventArgs> StagePointSelected;
        private ICurscorGraphics cursorGraphics;
        private IList<Rendario.Applications.Perseus.Project.ILayer> data;
        private IImagePyramidProvider imagePyramidProvider;
        private Rendario.Types.Length stageDiameter;
        private Rendario.Applications.SAL.Position currentStagePosition;
        private FovRectangle currentFieldOfView;
        private bool showLayerAnnotations;
        private PerseusProject projectData;
        private FovState fovState;
        private FovDescriptor fovDescriptor;
        private System.Drawing.Color cursorColor;
        private bool linkedWithScanRotation;
        private System.Windows.Point alignmentPoint3;
        private System.Windows.Point alignmentPoint2;
        private System.Windows.Point alignmentPoint1;
        private bool alignmentModeEnabled;
        private bool alignmentPoint1Enabled;
        private bool alignmentPoint2Enabled;
        private bool alignmentPoint3Enabled;
        private bool selectedTileCrosshairEnabled;
        private IList<Rendario.Applications.Perseus.Project.ILayer> layerIgnoreList;
        private Rendario.Applications.SAL.Limits<Rendario.Applications.SAL.Position>? stageLimits;
        private bool hideStage;
        private bool hideAllAnnotations;
        private bool showAnnotationsOnTop;
        private bool hideScaleBar;
        private bool offlineDrawing;
        private System.Drawing.Rectangle wholeClientRect;
        private IPluginContainer pluginContainer;
        private System.Drawing.Font globalAnnotationFont;
        private int fontSize;
        private System.Drawing.FontFamily fontFamily;
        private bool boldText;
        private bool italicText;
        private FovRectangle highlightFov;
        private InvalidatedContent invalidatedContent;

        /// <summary>
        /// Each access resolves the service again from MapsServices. The direct cast passes a
        /// missing (null) service through as null, but a registered implementation of another type
        /// would throw InvalidCastException.
        /// </summary>
        private ViewerObjectsService viewerObjectsService
        {
            get
            {
                return (ViewerObjectsService)MapsServices.GetService<IViewerObjectsService>();
            }
        }
        private LayerLockService layerLockService
        {
            get
            {
                return (LayerLockService)MapsServices.GetService<ILayerLockService>();
            }
        }
        /// <summary>
        /// Null when no configuration service is registered; callers check for null before
        /// subscribing.
        /// </summary>
        private IViewerSettings viewerSettings
        {
            get
            {
                var configService = MapsServices.GetService<IConfigurationService>();
                return configService?.GetSettings<IViewerSettings>();
            }
        }
        private ViewerInteractionService viewerInteractionService
        {
            get
            {
                return (ViewerInteractionService)MapsServices.GetService<IViewerInteractionService>();
            }
        }
        private IApplicationService applicationService
        {
            get
            {
                return MapsServices.GetService<IApplicationService>();
            }
        }
        private ISelectionModeToggle selectionModeToggle
        {
            get
            {
                return MapsServices.GetService<ISelectionModeToggle>();
            }
        }

        /// <summary>
        /// Null when there is no configuration service; otherwise the project settings' default
        /// annotation color, converted to a System.Drawing color.
        /// </summary>
        private Color? defaultMeasurementColor
        {
            get
            {
                var configService = MapsServices.GetService<IConfigurationService>();
                return configService is null ? null : configService.GetSettings<IProjectSettings>().DefaultAnnotationColor.ToDrawingColor();
            }
        }

        /// <summary>
        /// Falls back to the main transform when the layer was built with the three-argument
        /// constructor.
        /// </summary>
        private ViewportTransform WholeViewportTransform => wholeViewportTransform ?? viewportTransform;

        protected Functions? CurrentInteractionFunction
        {
            get => currentInteractionFunction;
            // Acts only on a real change. Any new value other than SelectPoint or StampTiles, null
            // included, discards the point polygon being built, so switching tools never leaves
            // half a polygon behind.
            set
            {
                if (value != currentInteractionFunction)
                {
                    currentInteractionFunction = value;
                    if (currentInteractionFunction != Functions.SelectPoint && CurrentInteractionFunction != Functions.StampTiles)
                    {
                        ResetPointPolygon();
                    }
                }
            }
        }

        /// <summary>
        /// When true, Invalidate and InvalidateSafe ignore repaint requests unless they are called
        /// with overrideSuspend.
        /// </summary>
        public bool SuspendDrawing { get; set; }

        public bool CurrentlyDragging
        {
            get
            {
                // True for the functions that need a press and drag gesture. Every other function,
                // and null, counts as not dragging.
                return CurrentInteractionFunction != null &&
                       (CurrentInteractionFunction == Functions.CreateAnnotation ||
                       CurrentInteractionFunction == Functions.AngleMeasure ||
                       CurrentInteractionFunction == Functions.CreateTileOval ||
                       CurrentInteractionFunction == Functions.CreateTiles ||
                       CurrentInteractionFunction == Functions.DrawRuler ||
                       CurrentInteractionFunction == Functions.DrawLine ||
                       CurrentInteractionFunction == Functions.LineSelect ||
                       CurrentInteractionFunction == Functions.FreeHandAreaDraw ||
                       CurrentInteractionFunction == Functions.FreeHandDraw ||
                       CurrentInteractionFunction == Functions.SelectRegion);
            }
        }

        /// <summary>
        /// Chains to the three-argument constructor, which sets wholeViewportTransform to null, and
        /// then assigns it; readonly fields may be set in both constructors.
        /// </summary>
        public DrawingLayer(Dispatcher uiThreadDispatcher, IServiceContainer serviceContainer, ViewportTransform viewportTransform, ViewportTransform wholeViewportTransform)
            : this(uiThreadDispatcher, serviceContainer, viewportTransform)
        {
            this.wholeViewportTransform = wholeViewportTransform;
        }

        public DrawingLayer(Dispatcher uiThreadDispatcher, IServiceContainer serviceContainer, ViewportTransform viewportTransform)
        {
            this.uiThreadDispatcher = uiThreadDispatcher;

            // The Elapsed event fires on a thread pool thread, which is why its handler goes
            // through Invalidate and the dispatcher instead of touching the control directly.
            highQualityDrawTimer = new System.Timers.Timer(300);
            highQualityDrawTimer.AutoReset = false;
            highQualityDrawTimer.Enabled = false;
            highQualityDrawTimer.Elapsed += HighQualityDrawTimer_Elapsed;

            imageAttributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.Clamp);

            this.viewportTransform = viewportTransform;
            this.wholeViewportTransform = null;

            //initialize colors in case user overridden them in the app settings

            InitializeColors();

            // The cache is static, so these settings are read once per process. A non-numeric
            // setting makes int.Parse throw a FormatException out of the constructor.
            if (smallImageCache is null)
            {
                smallImageCacheSize = 200;
                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["SmallImageCacheSize"]))
                {
                    smallImageCacheSize = int.Parse(ConfigurationManager.AppSettings["SmallImageCacheSize"]);
                }
                maxSmallImageZoomedWidth = 1024;
                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["MaxSmallImageZoomedWidth"]))
                {
                    maxSmallImageZoomedWidth = int.Parse(ConfigurationManager.AppSettings["MaxSmallImageZoomedWidth"]);
                }
                // Accepts only powers of two: the fractional part of log2 must be zero. For
                // example, 2048 gives 11 and is kept, while 1000 gives about 9.97 and is reset to
                // 1024.
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(0, Math.Log(maxSmallImageZoomedWidth, 2) % 1))
                {

                    Maps.Plugins.Services.Log.Warning($"MaxSmallImageZoomedWidth specified in config {maxSmallImageZoomedWidth} is incorrect. Adjusted to 1024.");
                    maxSmallImageZoomedWidth = 1024;
                }
                smallImageCacheLevels = 5;
                if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["SmallImageCacheLevels"]))
                {
                    smallImageCacheLevels = int.Parse(ConfigurationManager.AppSettings["SmallImageCacheLevels"]);
                }
                // Caps the level count at the square root of the width. With 1024 the cap is 32,
                // so a configured 40 becomes 32; with 2048 the cap is 45.
                if (smallImageCacheLevels > Math.Sqrt(maxSmallImageZoomedWidth))
                {
                    smallImageCacheLevels = (int)Math.Sqrt(maxSmallImageZoomedWidth);
                    Maps.Plugins.Services.Log.Warning($"SmallImageCacheLevels specified in config is too big. Adjusted to {smallImageCacheLevels}.");
                }
                smallImageCache = new SmallImageCache(smallImageCacheSize, smallImageCacheLevels, maxSmallImageZoomedWidth);
            }


        }

        /// <summary>
        /// Sets the flag before invalidating, so the next Draw runs at high quality and does not
        /// restart the timer.
        /// </summary>
        private void HighQualityDrawTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            drawHighQuality = true;
            Invalidate();
        }

        /// <summary>
        /// Must be called before the layer reacts to project, viewer object, settings or reset
        /// events. Each subscription is skipped when its service is not registered.
        /// </summary>
        public void Initialize(IPluginContainer pluginContainer)
        {
            this.pluginContainer = pluginContainer;

            if (applicationService != null)
            {
                applicationService.CurrentProjectChanging += ApplicationService_CurrentProjectChanging;
            }

            if (viewerObjectsService != null)
            {
                viewerObjectsService.SomethingChanged += viewerObjectsService_SomethingChanged;
                viewerObjectsService.CursorGraphicsChanged += ViewerObjectsService_CursorGraphicsChanged;
            }
            if (viewerSettings != null)
            {
                viewerSettings.PropertyChanged += viewerSettings_PropertyChanged;
            }

            if (viewerInteractionService != null)
            {
                viewerInteractionService.ResetToDefaultControlRequested += ResetToDefaultControlRequested;
            }
        }

        /// <summary>
        /// Mirrors Initialize. Because each service property re-resolves the service, this detaches
        /// from whichever instance is registered at the time of the call.
        /// </summary>
        private void UnhookFromEvents()
        {
            if (applicationService != null)
            {
                applicationService.CurrentProjectChanging -= ApplicationService_CurrentProjectChanging;
            }

            if (viewerObjectsService != null)
            {
                viewerObjectsService.SomethingChanged -= viewerObjectsService_SomethingChanged;
                viewerObjectsService.CursorGraphicsChanged -= ViewerObjectsService_CursorGraphicsChanged;
            }

            if (viewerSettings != null)
            {
                viewerSettings.PropertyChanged -= viewerSettings_PropertyChanged;
            }

            if (viewerInteractionService != null)
            {
                viewerInteractionService.ResetToDefaultControlRequested -= ResetToDefaultControlRequested;
            }
        }

        /// <summary>
        /// Runs before the project switches. It empties the shared small image cache, which affects
        /// every DrawingLayer, and the vector cache under a lock on the project object so drawing
        /// code holding the same lock does not see them half cleared.
        /// </summary>
        private void ApplicationService_CurrentProjectChanging(object sender, EventArgs e)
        {
            if (ProjectData != null && smallImageCache != null)
            {
                lock (ProjectData)
                {
                    smallImageCache.ClearCache();
                    ClearVectorCache();
                }
            }
       }

        private void viewerSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // These two settings change how the layer looks, so the redraw passes overrideSuspend
            // and happens even while drawing is suspended.
            if (e.PropertyName == nameof(IViewerSettings.Use360ScanRotationFormat) 
                || e.PropertyName == nameof(IViewerSettings.HolderAreasOpacity))
            {
                Invalidate(overrideSuspend: true);
            }
        }

        /// <summary>
        /// The app settings keys are the field names through nameof, so renaming one of these
        /// fields also changes the key it is read from. An empty or missing key keeps the default
        /// color.
        /// </summary>
        private void InitializeColors()
        {
            var colorName = ConfigurationManager.AppSettings[nameof(TileStatusQueued)];
            if (!String.IsNullOrEmpty(colorName))
            {
                TileStatusQueued = Color.FromName(colorName);
            }

            colorName = ConfigurationManager.AppSettings[nameof(TileStatusDisabled)];
            if (!String.IsNullOrEmpty(colorName))
            {
                TileStatusDisabled = Color.FromName(colorName);
            }

            colorName = ConfigurationManager.AppSettings[nameof(TileStatusAlignedNone)];
            if (!String.IsNullOrEmpty(colorName))
            {
                TileStatusAlignedNone = Color.FromName(colorName);
            }

            colorName = ConfigurationManager.AppSettings[nameof(TileStatusAlignedGood)];
            if (!String.IsNullOrEmpty(colorName))
            {
                TileStatusAlignedGood = Color.FromName(colorName);
            }

            colorName = ConfigurationManager.AppSettings[nameof(TileEdgeGoodToGood)];
            if (!String.IsNullOrEmpty(colorName))
            {
                TileEdgeGoodToGood = Color.FromName(colorName);
            }

            colorName = ConfigurationManager.AppSettings[nameof(TileEdgeBadToBad)];
            if (!String.IsNullOrEmpty(colorName))
            {
                TileEdgeBadToBad = Color.FromName(colorName);
            }

            colorName = ConfigurationManager.AppSettings[nameof(TileEdgeGoodToBad)];
            if (!String.IsNullOrEmpty(colorName))
            {
                TileEdgeGoodToBad = Color.FromName(colorName);
            }
        }

        public bool IgnoreGridLines
        {
            get
            {
                return ignoreGridLines;
            }
            set
            {
                // Redraws only when grid lines become visible again (the value goes back to
                // false). Setting it to true stores the flag without repainting.
                if (ignoreGridLines != value)
                {
                    ignoreGridLines = value;
                    if (!ignoreGridLines)
                        Invalidate();
                }
            }
        }

        /// <summary>
        /// Makes sure the panel drawing the image is refreshed
        /// </summary>
        public void Invalidate()
        {
            Invalidate(InvalidatedContent.All);
        }

        /// <summary>
        /// Invalidates all content; passing true repaints even while SuspendDrawing is set.
        /// </summary>
        public void Invalidate(bool overrideSuspend)
        {
            Invalidate(InvalidatedContent.All, overrideSuspend);
        }

        /// <summary>
        /// SuspendDrawing is checked here and again in InvalidateSafe, because a call posted with
        /// BeginInvoke may run after suspension has started. invalidatedContent is recorded only
        /// when the request is not dropped.
        /// </summary>
        internal void Invalidate(InvalidatedContent content, bool overrideSuspend = false)
        {
            if (!overrideSuspend && SuspendDrawing)
            {
                return;
            }


            invalidatedContent = content;

            // Repaints at once on the UI thread. Other threads, such as the timer, post the
            // request asynchronously and return without waiting.
            if (uiThreadDispatcher.CheckAccess())
            {
                InvalidateSafe(overrideSuspend);
            }
            else
            {
                uiThreadDispatcher.BeginInvoke((Action)(() => InvalidateSafe(overrideSuspend)));
            }
        }

        /// <summary>
        /// Only AccessViolationException is caught and logged; any other exception from the base
        /// invalidation goes on to the caller or the dispatcher.
        /// </summary>
        private void InvalidateSafe(bool overrideSuspend = false)
        {
            try
            {
                if (!overrideSuspend && SuspendDrawing)
                {
                    return;
                }

                base.Invalidate();
            }
            catch (AccessViolationException ex)
            {
                Maps.Plugins.Services.Log.Error($"Exception thrown while redrawing the display area", ex);
            }
        }


        /// <summary>
        /// Maps the real part to X and the imaginary part to Y, narrowing both from double to
        /// float.
        /// </summary>
        private static System.Drawing.PointF ToPoint(System.Numerics.Complex c)
        {
            return new System.Drawing.PointF((float)c.Real, (float)c.Imaginary);
        }


        /// <summary>
        /// The timer is stopped first so it cannot fire in the middle of a pass. The using block
        /// disposes the Graphics the caller passed in, and drawing exceptions are logged as
        /// warnings and swallowed, so the rest of the cycle still runs. After a normal pass the
        /// timer restarts; after a high quality pass it does not, which ends the cycle until the
        /// next ordinary redraw. For example, Draw runs at low quality and starts the timer; 300 ms
        /// later the handler sets the flag and invalidates; the second Draw renders at high quality
        /// and leaves the timer stopped.
        /// </summary>
        public override void Draw(ILayerMgrInternal mgr, Graphics gfx, Rectangle client, Rectangle dirty)
        {
            // while we are drawing we will disable the high quality draw timer
            highQualityDrawTimer.Stop();

            using (gfx)
            {
                try
                {
                    DrawCore(gfx, client, dirty, drawHighQuality);
                }
                catch (Exception ex)
                {
                    Maps.Plugins.Services.Log.Warning($"Exception thrown while drawing", ex);
                }
            }

            if (!drawHighQuality)
            {
                highQualityDrawTimer.Start();
            }

            drawHighQuality = false;
        }

        /// <summary>
        /// Unlike Draw, this leaves the Graphics undisposed, always draws at high quality and does
        /// not touch the timer. The viewer suspend service is held for the whole pass, and drawing
        /// exceptions are logged as warnings.
        /// </summary>
        public void DrawNoDispose(ILayerMgrInternal mgr, Graphics gfx, Rectangle client, Rectangle dirty)
        {
            using (MapsServices.GetService<IViewerSuspendService>().SuspendDrawing(nameof(DrawNoDispose)))
            {
                try
                {
                    DrawCore(gfx, client, dirty, true);
                }
                catch (Exception ex)
                {
                    Maps.Plugins.Services.Log.Warning($"Exception thrown while drawing", ex);
                }
            }
        }

    }

}
