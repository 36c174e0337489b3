using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Project.Extended;
using Rendario.Applications.Perseus.Views.Interfaces;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Types;
using Maps.Plugins.Data;
using Maps.Plugins.Details;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Extensions;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Layers;
using Maps.Plugins.Services;
using Maps.Plugins.Views.Controls;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.LayerSelection;
using Maps.UI.Views.Utilities;
using Maps.UI.Views.ViewerControlComponents;
using Maps.UsageTracking;
using PointD = Rendario.Types.PointD;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Label = System.Windows.Controls.Label;

namespace Maps.UI.Views
{
    /// <summary>
    ///     Interaction logic for ViewerControl.xaml
    /// </summary>
    public partial class ViewerControl: IViewer, IDisposable
    {
        #region fields
        /// <summary>
        /// One black value fills three places: the display client's BackColor, the host's WPF
        /// background (converted in InitializeDisplayClient) and the design-time placeholder label,
        /// so the area around the hosted control matches the viewer.
        /// </summary>
        private readonly System.Drawing.Color BackgroundSubLevel1Color = System.Drawing.Color.Black;
        /// <summary>
        /// Backing fields for MoveResizeEnabled, LayerSelectionEnabled and TilesCreationEnabled.
        /// Each public setter unbinds the inputs before the field changes and rebinds after,
        /// because ResetControlBindings reads the current flags to decide what to unbind.
        /// </summary>
        private bool moveResizeEnabled = true;
        private bool layerSelectionEnabled = true;
        private bool tilesCreationEnabled = true;

        /// <summary>
        /// These service getters call MapsServices.GetService on every access instead of caching
        /// the result, so a service that is registered later is still picked up; dialogService and
        /// viewerInteractionService are used with ?. in most handlers because the lookup can return
        /// null.
        /// </summary>
        private static ILoggingService loggingService => MapsServices.GetService<ILoggingService>();

        private ILayerLockService layerLockService => MapsServices.GetService<ILayerLockService>();

        private IDialogService dialogService => MapsServices.GetService<IDialogService>();

        private IViewerInteractionService viewerInteractionService => MapsServices.GetService<IViewerInteractionService>();

        // Used to send the latest mouse location to the Move on hover. Alternative to creation a special native control to listen for Mouse move events
        private StagePointGraphic latestStagePointGraphic = null;
        /// <summary>
        /// Last cursor position in display-client pixels, written on every mouse move so
        /// UpdatePolygonPointsOnCurrentLocation can redraw the polygon at the cursor without
        /// waiting for another mouse event.
        /// </summary>
        private System.Drawing.Point latestMouseLocation = new System.Drawing.Point();

        /// <summary>
        /// The display client and its layers are created once in InitializeDisplayClient and
        /// released in Dispose. hitLayer is never added there; SetControlBindings adds it and
        /// ResetControlBindings removes it on each rebinding.
        /// </summary>
        private DisplayClientControl displayClientControl;
        private ZoomLayer zoomLayer;
        private PanAndZoomLayer panAndZoomLayer;
        private DrawingLayer drawingLayer;
        private TileSelector tileSelector;
        private LayerSelector selectionLayer;
        private HitTestLayer hitLayer;
        private DraggingAlignmentLayer draggingAlignLayer;

        /// <summary>
        /// Set once by ViewerControl_LayoutUpdated the first time the control has a size, so the
        /// initial centring runs a single time.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Raised only while a finished drag rotation is copied into ViewerRotation, so
        /// OnPropertyChanged does not rotate the pan-and-zoom layer again to the angle it already
        /// has.
        /// </summary>
        private bool suspendRotateAction = false;
        /// <summary>
        /// Set when a pan or zoom finishes and cleared at the end of every click, so the click that
        /// ends a drag does not also stamp a tile set in StampTileSet mode.
        /// </summary>
        private bool dragged = false;
        private bool tileSelectionDoubleClick = false;
        /// <summary>
        /// The tool whose mouse functions are bound now. ResetControlBindings unbinds by this
        /// value, not by CurrentTool, because CurrentTool already holds the new tool when
        /// InstallTool runs.
        /// </summary>
        private ViewerTool lastInstalledTool = ViewerTool.MoveResize;

        /// <summary>
        /// True while holding L (ruler) or A (angle) has switched the tool temporarily; oldTool
        /// keeps the tool to restore when that key is released or another key is pressed.
        /// </summary>
        private bool rulerHotKeyActive = false;
        private bool angleHotKeyActive = false;
        private ViewerTool oldTool = ViewerTool.MoveResize;

        // For workaround to issue with hotkey handling when moving arrow keys in viewer
        private bool directionsArrowUp = false;
        #endregion

        #region construction & inits

        public ViewerControl()
        {
            // InitializeComponent must run first so windowsFormsHost exists before
            // InitializeDisplayClient uses its dispatcher and assigns its child.
            this.InitializeComponent();

            // In the designer no display client is built and a placeholder label replaces the
            // content. OnPropertyChanged also returns early in design mode, because the layers it
            // writes to are null there.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                InitializeDisplayClient();
                SetViewModelBindings();
                // Disposing on dispatcher shutdown releases the display client and layers and
                // unhooks the global wheel handler even when no owner calls Dispose.
                Dispatcher.ShutdownStarted += this.Dispatcher_ShutdownStarted;
            }
            else
            {
                var label = new Label { Content = "DisplayClientControl" };
                label.Background = new SolidColorBrush(ColorFromWinFormsColor(BackgroundSubLevel1Color));
                label.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);

                Content = label;
            }
        }

        /// <summary>
        /// Binds the viewer's properties to its view model (the DataContext a host gives it). The ones the control
        /// writes itself are TwoWay, so its writes reach the view model and the binding stays.
        /// </summary>
        private void SetViewModelBindings()
        {
            // Each entry maps a dependency property to a view model path bound with the property's
            // default mode. Several paths differ from the property names, e.g. SaveImageCommand
            // binds to SaveSelectedImageRawCommand, ActiveLayer to CurrentLayer, ProjectData to
            // DataProject and MapsFontSize to FontSize, so renaming a view model member needs the
            // matching string here.
            var paths = new Dictionary<DependencyProperty, string>
            {
                { PluginContainerProperty, "PluginContainer" },
                { DeleteCommandProperty, "DeleteCommand" },
                { DoubleClickCommandProperty, "DoubleClickCommand" },
                { NewTileSetCommandProperty, "NewTileSetCommand" },
                { ResizeTileSetCommandProperty, "ResizeTileSetCommand" },
                { NewAnnotationCommandProperty, "NewAnnotationCommand" },
                { NewMeasurementCommandProperty, "NewMeasurementCommand" },
                { ZoomToSelectionCommandProperty, "ZoomToSelectionCommand" },
                { SaveImageCommandProperty, "SaveSelectedImageRawCommand" },
                { GetImageCommandProperty, "GetSelectedImageAreaCommand" },
                { AreaSelectionDoneCommandProperty, "AreaSelectionDoneCommand" },
                { StitchSelectionCommandProperty, "StitchSelectionCommand" },
                { StageDiameterProperty, "StageDiameter" },
                { StageLimitsProperty, "StageLimits" },
                { CurrentStagePositionProperty, "CurrentStagePosition" },
                { MicroscopeFieldOfViewProperty, "MicroscopeFieldOfView" },
                { CurrentFieldOfViewProperty, "CurrentFieldOfView" },
                { MinRotationLimitProperty, "MinViewerRotation" },
                { MaxRotationLimitProperty, "MaxViewerRotation" },
                { ProjectDataProperty, "DataProject" },
                { DataProperty, "Data" },
                { LayerIgnoreListProperty, "LayerIgnoreList" },
                { ActiveLayerProperty, "CurrentLayer" },
                { ImagePyramidProviderProperty, "ImagePyramidProvider" },
                { DataIsDirtyProperty, "DataIsDirty" },
                { DirtyDataCounterProperty, "DirtyDataCounter" },
                { RulerClearCounterProperty, "RulerClearCounter" },
                { AngleMeasurementClearCounterProperty, "AngleMeasurementClearCounter" },
                { AlignmentModeProperty, "AlignmentMode" },
                { AlignmentPoint1EnabledProperty, "AlignmentPoint1Enabled" },
                { AlignmentPoint2EnabledProperty, "AlignmentPoint2Enabled" },
                { AlignmentPoint3EnabledProperty, "AlignmentPoint3Enabled" },
                { AlignmentPoint1Property, "AlignmentPoint1" },
                { AlignmentPoint2Property, "AlignmentPoint2" },
                { AlignmentPoint3Property, "AlignmentPoint3" },
                { CursorColorProperty, "CursorColor" },
                { MapsFontSizeProperty, "FontSize" },
                { MapsFontFamilyProperty, "FontFamily" },
                { MapsBoldTextProperty, "BoldText" },
                { MapsItalicTextProperty, "ItalicText" },
                { CurrentInputProfilProperty, "CurrentInputProfil" },
            };
            // SetBinding(DependencyProperty, string) builds a Binding on the DataContext with only
            // a path, so each of these follows whatever default binding mode the property has.
            foreach (var path in paths)
            {
                SetBinding(path.Key, path.Value);
            }

            // These seven properties are also written by the control: the two FOVs after each zoom
            // change, ViewerRotation after a drag rotation, CurrentTool after Escape or a finished
            // measurement, AnimationEnabled at start-up, AreaSelection after a drawn area and
            // HitLayers on hit changes. The path equals the property name, so the view model needs
            // members with these exact names.
            foreach (var property in new[] { ActualFieldOfViewProperty, DerotatedActualFieldOfViewProperty, ViewerRotationProperty, CurrentToolProperty, AnimationEnabledProperty, AreaSelectionProperty, HitLayersProperty })
            {
                SetBinding(property, new System.Windows.Data.Binding(property.Name) { Mode = System.Windows.Data.BindingMode.TwoWay });
            }
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            this.Dispose();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The wheel hook is a process-wide singleton, so the handler is attached only while
            // the control is loaded; Unloaded and Dispose remove it again.
            MouseHookSingleton.MouseHook.MouseWheel += mouseHook_MouseWheel;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MouseHookSingleton.MouseHook.MouseWheel -= mouseHook_MouseWheel;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Re-centres on CurrentFieldOfView each time the control becomes visible; hiding it
            // does nothing.
            if (IsVisible)
            {
                RefreshFieldOfView();
            }
        }

        /// <summary>
        /// Centres and zooms on CurrentFieldOfView without animation. It does nothing before the
        /// display client exists or while the FOV is null or empty; it runs on visibility changes
        /// and on every CurrentFieldOfView change.
        /// </summary>
        private void RefreshFieldOfView()
        {
            if (displayClientControl != null && !FovRectangle.IsNullOrEmpty(CurrentFieldOfView))
            {
                CenterInView(CurrentFieldOfView, zoom: true, animate: false);
            }
        }

        /// <summary>
        /// Snapshot of the values needed to render a selection. GetPropertiesForGetSelection fills
        /// it on the UI thread, and GetSelectionFromBackgroundThread takes it as an argument,
        /// because WPF lets only the owning thread read dependency properties.
        /// </summary>
        public class ControlPropertiesForGetSelection
        {
            public IPluginContainer PluginContainer { get; set; }
            public IList<ILayer> Data { get; set; }
            public PerseusProject ProjectData { get; set; }
            public IImagePyramidProvider ImagePyramidProvider { get; set; }
        }

        /// <summary>
        /// Wraps the pan-and-zoom layer's transform and is handed to the drawing, selection, tile,
        /// hit-test and alignment layers, so every one of them converts between view pixels and
        /// stage meters in the same way.
        /// </summary>
        public Maps.UI.Views.ViewerControlComponents.ViewportTransform ViewportTransform { get; protected set; }

        #endregion

        #region event handlers

        private void mouseHook_MouseWheel(object sender, MouseHook.MouseWheelEventArgs e)
        {
            // The global hook can raise its event on another thread, so the handler re-posts
            // itself to the dispatcher with the same arguments and returns; everything below runs
            // on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<object, MouseHook.MouseWheelEventArgs>(mouseHook_MouseWheel), sender, e);
                return;
            }

            // The nested tests check that the wheel point, in screen pixels, lies inside the
            // control's screen rectangle taken from PointToScreen of two corners. With corners
            // (100,100) and (900,700), the point (500,400) passes and (950,400) fails. Only a
            // visible control with a nonzero size in the active window takes part.
            if (Visibility == Visibility.Visible && ActualHeight > 0 && ActualWidth > 0)
            {
                System.Windows.Point topLeft = PointToScreen(new System.Windows.Point(0, 0));
                System.Windows.Point lowRight = PointToScreen(new System.Windows.Point(ActualWidth, ActualHeight));
                if (e.Point.X >= topLeft.X)
                {
                    if (e.Point.Y >= topLeft.Y)
                    {
                        if (e.Point.X <= lowRight.X)
                        {
                            if (e.Point.Y <= lowRight.Y)
                            {
                                var window = Window.GetWindow(this);
                                if (window != null && window.IsActive)
                                {
                                    // When WPF finds no UIElement directly under the mouse and the
                                    // host does not have focus, TabInto moves keyboard focus into
                                    // the hosted WinForms control, so wheel and key input reach
                                    // the display client without a click first.
                                    if (!(Mouse.DirectlyOver is UIElement) && !windowsFormsHost.IsFocused)
                                    {
                                        ((IKeyboardInputSink)windowsFormsHost).TabInto(new TraversalRequest(FocusNavigationDirection.First));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void InitializeDisplayClient()
        {
            // The display client is built before its layers. Each layer below is added and its
            // events are wired before the client is created as a WinForms control further down.
            displayClientControl = new DisplayClientControl { BackColor = BackgroundSubLevel1Color, HoverMouseWheel = true };
            
            zoomLayer = new ZoomLayer();
            displayClientControl.Add(zoomLayer);

            // The pan-and-zoom layer drives the zoom layer's transform. MinZoom 2000 is also the
            // starting scale passed to SetPositionAndScale near the end of this method. Its events
            // keep the FOV, the grid lines, the rotation and the drag flag up to date.
            panAndZoomLayer = new PanAndZoomLayer(zoomLayer, displayClientControl);
            panAndZoomLayer.MinZoom = 2000;
            panAndZoomLayer.ZoomMatrixChanged += ZoomMatrixChanged;
            panAndZoomLayer.ImagePositioningStarted += panAndZoomLayer_ImagePositioningStarted;
            panAndZoomLayer.ImagePositioningFinished += panAndZoomLayer_ImagePositioningFinished;
            panAndZoomLayer.RotationDragStopped += PanAndZoomLayer_RotationDragStopped;
            panAndZoomLayer.PanZoomFinished += PanAndZoomLayer_PanZoomFinished;
            // ViewportTransform has to exist at this point: it needs the pan-and-zoom layer, and
            // every layer created below takes it in its constructor.
            ViewportTransform = new ViewportTransform(panAndZoomLayer.ZoomLayerTransform, panAndZoomLayer);

            displayClientControl.Add(panAndZoomLayer);
            // Key bindings come from CurrentInputProfil as it stands at this moment; a later
            // profile change reaches ResetInputsBindings through OnPropertyChanged.
            panAndZoomLayer.BindInputs(InputBindings, CurrentInputProfil);

            // The drawing layer's events are all turned into command executions or service
            // notifications by the handlers in the event-handler region; it shares the host's
            // dispatcher and the service container.
            drawingLayer = new DrawingLayer(windowsFormsHost.Dispatcher, ServiceContainer, ViewportTransform);
            displayClientControl.Add(drawingLayer);
            drawingLayer.TileSetDrawn += drawingLayer_TileSetDrawn;
            drawingLayer.ResizeTileLayer += drawingLayer_ResizeTileLayer;
            drawingLayer.AreaSelected += drawingLayer_AreaSelected;
            drawingLayer.AnnotationDrawn += drawingLayer_AnnotationDrawn;
            drawingLayer.MeasurementDrawn += drawingLayer_MeasurementDrawn;
                
            drawingLayer.FreeHandAreaSelected += this.drawingLayer_FreeHandAreaSelected;
            drawingLayer.FreeHandSelected += drawingLayer_FreeHandSelected;

            drawingLayer.LineSelectionDrawn += drawingLayer_LineSelected;
            drawingLayer.StagePointSelected += drawingLayer_StagePointSelected;

            // The layer selector starts from the current flag; later changes reach it through the
            // LayerSelectionEnabled setter.
            selectionLayer = new LayerSelector(ViewportTransform);
            selectionLayer.LayerSelectionEnabled = LayerSelectionEnabled;
            selectionLayer.LayerSelected += selectionLayer_LayerSelected;
            displayClientControl.Add(selectionLayer);

            tileSelector = new TileSelector(ViewportTransform);
            displayClientControl.Add(tileSelector);
            tileSelector.MouseClickDown += tileSelector_MouseDown;
            tileSelector.MouseClickUp += tileSelector_MouseUp;

            // Created but not added here: SetControlBindings adds it on every rebinding, and its
            // HitsChangedEvent copies the hits into the TwoWay HitLayers property.
            hitLayer = new HitTestLayer(ViewportTransform);
            hitLayer.HitsChangedEvent += hitLayer_HitsChangedEvent;

            draggingAlignLayer = new DraggingAlignmentLayer(displayClientControl, ViewportTransform);
            displayClientControl.Add(draggingAlignLayer);

            // Setting CurrentTool goes through OnPropertyChanged, which calls InstallTool when the
            // value changes. lastInstalledTool is then set to MoveResize so the next
            // ResetControlBindings unbinds the MoveResize functions.
            CurrentTool = ViewerTool.MoveResize;
            lastInstalledTool = CurrentTool;

            // Binds the mouse functions for lastInstalledTool. AnimationEnabled is forwarded to
            // the pan-and-zoom layer and, through its TwoWay binding, written to the view model.
            SetControlBindings();
            AnimationEnabled = true;

            displayClientControl.MouseDoubleClick += displayClientControl_MouseDoubleClick;
            displayClientControl.MouseClick += displayClientControl_MouseClick;
            displayClientControl.MouseMove += displayClientControl_MouseMove;


            // CreateControl forces the WinForms control to be created before its size is read. The
            // host's background is then set to the client's back colour, and the host's layout and
            // window position are refreshed before the starting scale is applied.
            displayClientControl.CreateControl();
            windowsFormsHost.Background = new System.Windows.Media.SolidColorBrush(ColorFromWinFormsColor(displayClientControl.BackColor));
            windowsFormsHost.UpdateLayout();

            windowsFormsHost.UpdateWindowPos();

            // The view starts centred on half the client size at the minimum zoom with no
            // rotation; an 800×600 client gives position (400, 300) at scale 2000.
            panAndZoomLayer.SetPositionAndScale((int) (displayClientControl.Width / 2f),
                (int) (displayClientControl.Height / 2f), panAndZoomLayer.MinZoom, 0);

            // The display client draws images through the zoom layer's transformation. The host
            // receives the client as its child only after every layer is wired.
            displayClientControl.ImageTransform = zoomLayer.Transformation;
            windowsFormsHost.Child = displayClientControl;
            // The first centring waits for LayoutUpdated, because the control has no size yet
            // during construction.
            LayoutUpdated += ViewerControl_LayoutUpdated;
        }

        /// <summary>
        /// Hands the plug-in container to the drawing layer. OnPropertyChanged calls this whenever
        /// PluginContainer changes from null to a value.
        /// </summary>
        public void Initialize()
        {
            drawingLayer.Initialize(PluginContainer);
        }

        private void ViewerControl_LayoutUpdated(object sender, EventArgs e)
        {
            // Layout can update many times while the size is still zero. Only the first update
            // with a nonzero width or height centres the view and unhooks the handler; without a
            // FOV it centres on stage point (0, 0) and keeps the current zoom.
            if (!loaded && (ActualHeight > 0 || ActualWidth > 0))
            {
                loaded = true;
                LayoutUpdated -= ViewerControl_LayoutUpdated;

                if (!FovRectangle.IsNullOrEmpty(CurrentFieldOfView))
                {
                    CenterAndZoomOn(CurrentFieldOfView);
                }
                else
                {
                    CenterInViewNoZoom(FovRectangle.FromPointMeters(new System.Windows.Point[] { new System.Windows.Point(0, 0) }));
                }
            }
        }

        /// <summary>
        /// After a drag rotation the layer already has the new angle. ViewerRotation is updated
        /// with suspendRotateAction set so OnPropertyChanged skips RotateViewer but still raises
        /// ViewerRotationChanged. The tool is then reinstalled so its bindings and cursor are
        /// applied again.
        /// </summary>
        private void PanAndZoomLayer_RotationDragStopped(object sender, EventArgs e)
        {
            this.suspendRotateAction = true;
            this.ViewerRotation = this.ViewportTransform.GetViewerRotation();
            this.suspendRotateAction = false;
            this.InstallTool(CurrentTool);
        }
        
        /// <summary>
        /// Records the drag so the click that follows does not stamp, and in StampTileSet puts the
        /// stamp cursor back on the display client.
        /// </summary>
        private void PanAndZoomLayer_PanZoomFinished(object sender, EventArgs e)
        {
            dragged = true;
            if (this.CurrentTool == ViewerTool.StampTileSet)
            {
                displayClientControl.Cursor = InputOutputLayerExtensions.GetStampTilesCursor(null);
            }
        }

        private void tileSelector_MouseDown(object sender, System.Drawing.Point point)
        {
            // In SelectPoint mode a tile-selector mouse-down completes the point selection in the
            // drawing layer; other tools ignore it.
            if (CurrentTool == ViewerTool.SelectPoint)
            {
                this.drawingLayer.MouseClickComplete(point);
            }
        }

        private void tileSelector_MouseUp(object sender, System.Drawing.Point point)
        {
            // Every tile-selector mouse-up tries the tile submenu, which opens only while the
            // drawing layer highlights a subregion.
            ShowSelectedTileSubMenu(point);
        }

        private void ShowSelectedTileSubMenu(System.Drawing.Point point)
        {
            // Any failure, including a missing "tileAction" entry, is logged and shown in the
            // unexpected-error dialog and is not rethrown.
            try
            {
                var analyticsService = MapsServices.GetService<IRevulyticsService>();
                analyticsService?.revulyticsSDK.TrackEvent("LayerControl", "ContexMenuOpened", "");

                // The submenu opens only when the drawing layer highlights a subregion, the host
                // has a context menu and ContextMenuService.IsEnabled is true on this control.
                if (drawingLayer.HighlightSubregion && windowsFormsHost.ContextMenu != null && (bool)this.GetValue(ContextMenuService.IsEnabledProperty))
                {
                    MenuItem tileMenuItemFromOriginalContextMenu = FindTileContextMenuItem();

                    // Create a new context menu named: originalContextMenu.Name + "_" + tileMenu.Name
                    // Every time before opening the selected tile context menu, the menu items will be adopted from original context menu through copying it to all the context menus matching this chain
                    PerseusContextMenu newTileContextMenu = new PerseusContextMenu
                    {
                        Name = windowsFormsHost.ContextMenu.Name + "_" + tileMenuItemFromOriginalContextMenu.Name
                    };

                    // The items are collected before they are moved because changing Items while
                    // enumerating it would throw. A WPF element can have only one logical parent,
                    // so each item is removed from the original entry before it is added to the
                    // new menu.
                    List<MenuItem> subItems = new List<MenuItem>();
                    // Steal all menu items from the original context menu
                    foreach (var item in tileMenuItemFromOriginalContextMenu.Items)
                    {
                        // Identify menu items
                        if (item is MenuItem menuItem)
                        {
                            subItems.Add(menuItem);
                        }
                    }

                    // Add menu items to the new context menu
                    foreach (var menuItem in subItems)
                    {
                        tileMenuItemFromOriginalContextMenu.Items.Remove(menuItem);
                        newTileContextMenu.Items.Add(menuItem);
                    }

                    // Move back all menu items back to original location on context menu closed.
                    newTileContextMenu.Closed += (o, args) =>
                    {
                        foreach (var menuItem in subItems)
                        {
                            newTileContextMenu.Items.Remove(menuItem);
                            tileMenuItemFromOriginalContextMenu.Items.Add(menuItem);
                        }
                    };
                    // The items return to the "tileAction" entry in the same order when this menu
                    // closes, so the main context menu is whole again for the next right click.
                    ShowContextMenuAtPoint(point, newTileContextMenu);
                }
            }
            catch (Exception e)
            {
                // Only logged and reported here, unlike the double-click and click handlers, which
                // rethrow after reporting.
                var BigErrorText = "Failed to open tile context menu.";
                Maps.Plugins.Services.Log.Error(BigErrorText, e);
                ServiceContainer.GetService<IDialogService>().ShowUnexpectedError(BigErrorText, e, true);
            }
        }

        /// <summary>
        /// Returns the first top-level MenuItem named "tileAction" in the host context menu. It
        /// throws when there is none, which ShowSelectedTileSubMenu catches and reports.
        /// </summary>
        private MenuItem FindTileContextMenuItem()
        {
            // Find "tileAction" menu item in current windowsFormHost context menu item list
            MenuItem menuItem = null;
            foreach (var item in windowsFormsHost.ContextMenu.Items)
            {
                // Identify menu items
                if (item is MenuItem menu)
                {
                    if (menu.Name == "tileAction")
                    {
                        menuItem = menu;
                        break;
                    }
                }
            }

            if (menuItem == null)
            {
                throw new NullReferenceException("Could not find tile menu");
            }

            return menuItem;
        }

        /// <summary>
        /// X and Y are each converted on their own through ViewToStage. stageClickPos uses StageR
        /// as R; derotatedStageClickPos has the same X and Y and an R of StageR plus the viewer
        /// rotation. Both are written into the tagged items before the menu opens.
        /// </summary>
        private void ShowContextMenuAtPoint(System.Drawing.Point point, ContextMenu contextMenu)
        {
            Position stageClickPos = new Position(
                           ViewportTransform.ViewToStage(point.X).ToBaseType(),
                           ViewportTransform.ViewToStage(point.Y).ToBaseType(),
                           default(Length?),
                           ViewportTransform.StageR.ToBaseType(),
                           default(Rendario.Applications.Perseus.Base.Types.Angle?),
                           default(Rendario.Applications.Perseus.Base.Types.Angle?));

            Position derotatedStageClickPos = new Position(
                            ViewportTransform.ViewToStage(point.X).ToBaseType(),
                            ViewportTransform.ViewToStage(point.Y).ToBaseType(),
                            default(Length?),
                            (ViewportTransform.StageR.ToBaseType() + this.ViewportTransform.GetViewerRotation().ToBaseType()),
                            default(Rendario.Applications.Perseus.Base.Types.Angle?),
                            default(Rendario.Applications.Perseus.Base.Types.Angle?));

            // the PlacementTarget should point to the host, otherwise cannot find "AutoFocus", "ZeroPosition", "AutoFind" StaticResources
            contextMenu.PlacementTarget = windowsFormsHost;

            // Only top-level MenuItems are passed in; PopulateStageParameters walks down into
            // their children.
            foreach (var item in contextMenu.Items)
            {
                // Identify menu items
                if (item is MenuItem menuItem)
                {
                    PopulateStageParameters(menuItem, stageClickPos, derotatedStageClickPos);
                }
            }

            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Tagged items get a CommandParameter of six ';'-separated fields: X, Y, R, then X, Y, R
        /// of the derotated position. A null, empty or shorter-than-six parameter is replaced by
        /// six empty fields; a longer one keeps every field after the sixth. With X 0.0012, Y
        /// -0.003, R 30 and derotated R 45, the result is "0.0012;-0.003;30;0.0012;-0.003;45".
        /// </summary>
        private void PopulateStageParameters(MenuItem menuItem, Position stagePos, Position derotatedStagePos)
        {
            if (menuItem.Tag != null && menuItem.Tag.Equals("NeedsStageLocationParam"))
            {
                string parameter = (string)menuItem.CommandParameter;
                string[] values;
                if (string.IsNullOrEmpty(parameter))
                {
                    values = new string[6];
                }
                else
                {
                    values = parameter.Split(';');
                    if (values.Length < 6)
                    {
                        values = new string[6];
                    }
                }

                // X and Y are written in meters and R in degrees, in the fixed (invariant) format
                // that the view models parse. A missing R is written as "0".
                values[0] = stagePos.X.Value.Meters.ToString(CultureInfo.InvariantCulture);
                values[1] = stagePos.Y.Value.Meters.ToString(CultureInfo.InvariantCulture);
                if (stagePos.R.HasValue)
                {
                    values[2] = stagePos.R.Value.Degrees.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    values[2] = "0";
                }

                values[3] = derotatedStagePos.X.Value.Meters.ToString(CultureInfo.InvariantCulture);
                values[4] = derotatedStagePos.Y.Value.Meters.ToString(CultureInfo.InvariantCulture);
                if (derotatedStagePos.R.HasValue)
                {
                    values[5] = derotatedStagePos.R.Value.Degrees.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    values[5] = "0";
                }

                menuItem.CommandParameter = string.Join(";", values);
            }

            // The walk continues into every nested MenuItem whether or not the parent was tagged,
            // so tagged items at any depth receive the position.
            foreach (var item in menuItem.Items)
            {
                if (item is MenuItem childItem)
                {
                    PopulateStageParameters(childItem, stagePos, derotatedStagePos);
                }
            }
        }

        private void displayClientControl_MouseMove(object sender, System.Windows.Forms.MouseEventArgs args)
        {
            // Stored before the tool checks, so the latest cursor is known whatever tool is
            // active.
            latestMouseLocation = args.Location;
            // This is called when the mouse moves around in the viewer pane
            if (CurrentTool == ViewerTool.SelectPoint || CurrentTool == ViewerTool.StampTileSet)
            {
                // For SelectPoint and StampTileSet the drawing layer redraws the cursor polygon
                // with the last graphic received; for AngleMeasurement the cursor point is passed
                // to setAngleDragged.
                this.drawingLayer.UpdateCustomMousePolygon(args.Location, latestStagePointGraphic);
            }
            else if(CurrentTool== ViewerTool.AngleMeasurement && drawingLayer!=null)
            {                
                drawingLayer.setAngleDragged(new System.Drawing.Point() { X = args.X, Y = args.Y });
            }
        }

        /// <summary>
        /// Stage point, free-hand path and line selections are passed to the viewer interaction
        /// service when it is registered; with no service they are dropped.
        /// </summary>
        private void drawingLayer_StagePointSelected(object sender, ViewerStagePositionEventArgs args)
        {
            viewerInteractionService?.NotifyStagePointSelectionComplete(args);
        }

        /// <summary>
        /// Each stage point becomes a Position carrying the current stage Z and R, so the whole
        /// path takes the height and rotation the stage has when the path is finished.
        /// </summary>
        private void drawingLayer_FreeHandSelected(object sender, FreeHandSelectionEventArgs args)
        {

            List<Position> positionPoints = new List<Position>();

            foreach (var point in args.Points)
            {
                Position pos = new Position(
                    stageX: point.X.ToBaseType(),
                    stageY: point.Y.ToBaseType(),
                    stageZ: CurrentStagePosition.Z.ToBaseType(),
                    stageR: CurrentStagePosition.R.ToBaseType());

                positionPoints.Add(pos);
            }

            viewerInteractionService?.NotifyFreeHandLineComplete(new FreeHandStageCoordinates(positionPoints));
        }

        private void drawingLayer_LineSelected(object sender, LineSelectEventArgs args)
        {
            viewerInteractionService?.NotifyLineSelectComplete(args);
        }

        /// <summary>
        /// Turns a free-hand outline into a tile set: the raw bounding box's centre C is the pivot;
        /// the points are rotated by minus the viewer rotation about C; the derotated bounding box
        /// gives the size and a centre, which is rotated back about C. A unit square drawn at 45°
        /// has a raw box about 1.414 wide but a derotated size of 1×1.
        /// </summary>
        private void drawingLayer_FreeHandAreaSelected(object sender, FreeHandSelectionEventArgs e)
        {
            var pts = e.Points;

            // An outline with no points sends nothing.
            if (pts.Count > 0)
            {
                Rendario.Types.Length y1 = pts[0].Y;
                Rendario.Types.Length y2 = pts[0].Y;
                Rendario.Types.Length x1 = pts[0].X;
                Rendario.Types.Length x2 = pts[0].X;

                //get the top x1 left y2 bottom x2 right y1 top this will make out a square around the given points.
                foreach (var pt in pts)
                {
                    if (pt.X < x1)
                    {
                        x1 = pt.X;
                    }
                    if (pt.X > x2)
                    {
                        x2 = pt.X;
                    }
                    if (pt.Y < y1)
                    {
                        y1 = pt.Y;
                    }
                    if (pt.Y > y2)
                    {
                        y2 = pt.Y;
                    }
                }

                // Width, height and centre of the raw, still-rotated box; the centre is the pivot
                // for both rotations below.
                Rendario.Types.Length width = x2 - x1;
                Rendario.Types.Length height = y2 - y1;

                var rotation = this.ViewerRotation;

                //this value will flip sno from top to bottom rather than bottom to top to match csharp coordinate system.
                var locationDRFrombottomToTop = new Rendario.Types.PointD(((Rendario.Types.Length)(x1 + (width / 2.0))).GetValue(LinearUnit.Meters), ((Rendario.Types.Length)(y1 + (height / 2.0))).GetValue(LinearUnit.Meters));

                var pps = e.Points.Select((pl) => new System.Windows.Point(pl.X.RawValue, pl.Y.RawValue)).ToList();

                Matrix m = new Matrix();

                // The pivot changes where the derotated points land, not their spread, so the size
                // taken from them is the same for any pivot; the centre has to be rotated back
                // about the same pivot.
                m.RotateAt(-rotation.GetValue(AngleUnit.Degrees), locationDRFrombottomToTop.X, locationDRFrombottomToTop.Y);

                var pss = pps.ToArray();
                //derotated points
                //This will remove all rotation from the given points localtion to top left corner becomes x1,y1 rather than min and max during rotation.
                m.Transform(pss);

                double y1r = pss[0].Y;
                double y2r = pss[0].Y;
                double x1r = pss[0].X;
                double x2r = pss[0].X;

                //get the top x1r left y2r bottom x2r right y1r top this will make out a square around the given points.
                foreach (var pt in pss)
                {
                    if (pt.X < x1r)
                    {
                        x1r = pt.X;
                    }
                    if (pt.X > x2r)
                    {
                        x2r = pt.X;
                    }
                    if (pt.Y < y1r)
                    {
                        y1r = pt.Y;
                    }
                    if (pt.Y > y2r)
                    {
                        y2r = pt.Y;
                    }
                }

                // Centre of the derotated box in the derotated frame; rotating it by the viewer
                // rotation about the same pivot gives that centre in the frame the outline was
                // drawn in.
                var derotatedWidth = x2r - x1r;
                var derotatedHeight = y2r - y1r;
                double derotatedX = x1r + (derotatedWidth / 2.0);
                double derotatedY = y1r + (derotatedHeight / 2.0);


                var dr = new PointD(derotatedX, derotatedY);

                m = new Matrix();
                m.RotateAt(rotation.GetValue(AngleUnit.Degrees), locationDRFrombottomToTop.X, locationDRFrombottomToTop.Y);

                var loc = m.Transform(new System.Windows.Point(dr.X, dr.Y));

                // The size comes from the derotated points. pss is then rebuilt from the raw
                // points, so the command receives the outline as drawn.
                SizeLength sl = this.CircumscribePoints(pss);

                pss = e.Points.Select((pl) => new System.Windows.Point(pl.X.RawValue, pl.Y.RawValue)).ToArray();


                // the point locationDRFrombottomToTop will be used to determine stage center based on derotated size. because the point we have is always based in terms of the current rotation we use rotate to and dr(derotated center)
                // to determine stage center based on derotated size.
                if (this.NewTileSetCommand != null)
                {
                    // The arguments carry the centre rotated back, the derotated size and the raw
                    // outline; nothing is sent when NewTileSetCommand is null.
                    TileSetDrawnEventArgs args = new TileSetDrawnEventArgs(new PointD(loc.X, loc.Y), sl, false, pss);

                    this.NewTileSetCommand.Execute(args);
                }
            }
        }

        /// <summary>
        /// Returns the width and height in meters of the axis-aligned box around the points. x1 and
        /// x2 track the lowest and highest X, y2 and y1 the lowest and highest Y, and the ±1000000
        /// seeds give way to the points' values. Points (1,2) and (4,-1) give 3 × 3.
        /// </summary>
        private SizeLength CircumscribePoints(System.Windows.Point[] points)
        {
            //get the bounds of the derotated points. this will then circumscribe the object.
            double x1 = 1000000;
            double x2 = -1000000;
            double y1 = -1000000;
            double y2 = 1000000;

            foreach (var pt in points)
            {
                if (pt.X < x1)
                {
                    x1 = pt.X;
                }
                if (pt.X > x2)
                {
                    x2 = pt.X;
                }
                if (pt.Y < y2)
                {
                    y2 = pt.Y;
                }
                if (pt.Y > y1)
                {
                    y1 = pt.Y;
                }
            }

            return new SizeLength(Math.Abs(x2 - x1), Math.Abs(y1 - y2), LinearUnit.Meters);
        }


        /// <summary>
        /// Copies the hit-test layer's hits into HitLayers, whose TwoWay binding passes them to the
        /// view model.
        /// </summary>
        private void hitLayer_HitsChangedEvent() {
            HitLayers = hitLayer.HitLayers;
        }

        /// <summary>
        /// Grid lines are switched off while an image is being positioned and back on when it
        /// finishes.
        /// </summary>
        private void panAndZoomLayer_ImagePositioningStarted(object sender, EventArgs e) {
            drawingLayer.IgnoreGridLines = true;
        }
        private void panAndZoomLayer_ImagePositioningFinished(object sender, EventArgs e) {
            drawingLayer.IgnoreGridLines = false;
        }

        /// <summary>
        /// Every change of the zoom matrix recomputes both FOV properties and repaints the drawing
        /// layer.
        /// </summary>
        private void ZoomMatrixChanged(object sender, MediaMatrixEventArgs mediaMatrixEventArgs)
        {
            UpdateActualFieldOfView();
            this.drawingLayer.Invalidate();
        }

        /// <summary>
        /// Measures the client rectangle in stage meters through the current zoom transform: its
        /// size becomes the FOV size and its centre pixel the FOV centre; an 800×600 client has its
        /// centre pixel at (400, 300).
        /// </summary>
        private void UpdateActualFieldOfView()
        {
            Rectangle clientSize;
            SizeLength sizeInStageAxis;
            PointD positionInStageAxis;
            Matrix transform;

            clientSize = this.displayClientControl.ClientRectangle;
            transform = this.panAndZoomLayer.ZoomLayerTransform;
            sizeInStageAxis = this.ViewportTransform.ViewToStage(clientSize.Size, transform);
            positionInStageAxis = this.ViewportTransform.ViewToStage(new System.Drawing.Point(clientSize.Left + (clientSize.Width / 2), clientSize.Top + (clientSize.Height / 2)), transform);

            //derotate with view rotation to generate the derotated actual field of view.
            var rot = new Matrix();
            //clockwise is to the right. Counter clock-wise is to the left
            rot.Rotate(-this.ViewportTransform.GetViewerRotation().GetValue(AngleUnit.Degrees));
            // The centre is rotated about the stage origin, since Rotate has no pivot. At 90° the
            // centre (1, 0) becomes (0, -1) in the derotated frame.
            var origin = new System.Windows.Point[1] { new System.Windows.Point(positionInStageAxis.X, positionInStageAxis.Y) };
            rot.Transform(origin);
            PointD deRotatedLocation = new PointD(origin[0].X, origin[0].Y);

            // With an R axis, ActualFieldOfView keeps the stage R and the viewer rotation apart,
            // while the derotated FOV folds both into one angle and has no viewer rotation.
            // Without R, Angle.Empty replaces the stage R and the derotated angle is the viewer
            // rotation alone.
            if (this.CurrentStagePosition.HasR)
            {
                this.ActualFieldOfView = FovRectangleFactory.Create(
                    new PointLength(positionInStageAxis.X, positionInStageAxis.Y, LinearUnit.Meters),
                    sizeInStageAxis,
                    this.CurrentStagePosition.R.ToRendarioType(),
                    this.ViewportTransform.GetViewerRotation());

                this.DerotatedActualFieldOfView = FovRectangleFactory.Create(
                    new PointLength(deRotatedLocation.X, deRotatedLocation.Y, LinearUnit.Meters),
                    sizeInStageAxis,
                    this.CurrentStagePosition.R.ToRendarioType() + this.ViewportTransform.GetViewerRotation(),
                    null);
            }
            else
            {
                this.ActualFieldOfView = FovRectangleFactory.Create(
                    new PointLength(positionInStageAxis.X, positionInStageAxis.Y, LinearUnit.Meters),
                    sizeInStageAxis,
                    Angle.Empty,
                    this.ViewportTransform.GetViewerRotation());

                this.DerotatedActualFieldOfView = FovRectangleFactory.Create(
                    new PointLength(deRotatedLocation.X, deRotatedLocation.Y, LinearUnit.Meters),
                    sizeInStageAxis,
                    this.ViewportTransform.GetViewerRotation(),
                    null);
            }

            // The viewport's image transform is updated after both FOVs are set.
            this.ViewportTransform.UpdateImageMediaTransform(transform);
        }

        private void drawingLayer_TileSetDrawn(object sender, AreaSelectionEventArgs e)
        {
            if (NewTileSetCommand != null)
            {
                // The four corners are the location plus or minus half the raw width and height,
                // in the order (-,-), (-,+), (+,+), (+,-).
                System.Windows.Point[] points = new System.Windows.Point[4];
                points[0] = new System.Windows.Point(e.Location.X - (e.Size.Width.RawValue / 2), e.Location.Y - (e.Size.Height.RawValue / 2));
                points[1] = new System.Windows.Point(e.Location.X - (e.Size.Width.RawValue / 2), e.Location.Y + (e.Size.Height.RawValue / 2));
                points[2] = new System.Windows.Point(e.Location.X + (e.Size.Width.RawValue / 2), e.Location.Y + (e.Size.Height.RawValue / 2));
                points[3] = new System.Windows.Point(e.Location.X + (e.Size.Width.RawValue / 2), e.Location.Y - (e.Size.Height.RawValue / 2));

                //dont use derotated location because its based in stage coordinates. This was converted to client by the RendarioTiff class which created it from the circle points.
                Matrix m = new Matrix();
                // Rotates the corners about the location by the viewer rotation. With the location
                // at (0,0), a 2×1 size and 90°, the corner (-1,-0.5) becomes (0.5,-1).
                m.RotateAt(e.ViewerRotation.GetValue(AngleUnit.Degrees), e.Location.X, e.Location.Y);

                m.Transform(points);

                // The new arguments copy every field of the drawing layer's event and add the
                // rotated corners.
                AreaSelectionEventArgs args = new AreaSelectionEventArgs(e.ActiveLayer,
                    e.Location,
                    e.DerotatedLocation,
                    e.Size,
                    e.ClientSelectionRectangle,
                    e.Mgr,
                    e.Client,
                    e.Point,
                    e.ViewerRotation,
                    e.Oval,
                    points);

                NewTileSetCommand.Execute(args);
            }
        }

        /// <summary>
        /// The resize is forwarded and Success copied back, so the drawing layer learns whether it
        /// was accepted; without a command Success stays as it was.
        /// </summary>
        private void drawingLayer_ResizeTileLayer(object sender, DrawingLayer.ResizeTileLayerEventArgs e)
        {
            if (ResizeTileSetCommand != null)
            {
                ResizeTileLayerEventArgs args = new ResizeTileLayerEventArgs(e.TileLayer,
                    e.TotalFieldSize,
                    e.Left,
                    e.Up);
                this.ResizeTileSetCommand.Execute(args);
                e.Success = args.Success;
            }
        }

        /// <summary>
        /// Uses the same corner construction as drawingLayer_TileSetDrawn, then stores
        /// AreaSelection, raises AreaSelectionMade, runs the current tool's action and always
        /// executes AreaSelectionDoneCommand last.
        /// </summary>
        private void drawingLayer_AreaSelected(object sender, AreaSelectionEventArgs e)
        {
            System.Windows.Point[] points = new System.Windows.Point[4];
            points[0] = new System.Windows.Point(e.Location.X - (e.Size.Width.RawValue / 2), e.Location.Y - (e.Size.Height.RawValue / 2));
            points[1] = new System.Windows.Point(e.Location.X - (e.Size.Width.RawValue / 2), e.Location.Y + (e.Size.Height.RawValue / 2));
            points[2] = new System.Windows.Point(e.Location.X + (e.Size.Width.RawValue / 2), e.Location.Y + (e.Size.Height.RawValue / 2));
            points[3] = new System.Windows.Point(e.Location.X + (e.Size.Width.RawValue / 2), e.Location.Y - (e.Size.Height.RawValue / 2));

            //dont use derotated location because its based in stage coordinates. This was converted to client by the RendarioTiff class which created it from the circle points.
            Matrix m = new Matrix();
            m.RotateAt(e.ViewerRotation.GetValue(AngleUnit.Degrees), e.Location.X, e.Location.Y);

            m.Transform(points);

            AreaSelectionEventArgs args =
                new AreaSelectionEventArgs(e.ActiveLayer,
                    e.Location,
                    e.DerotatedLocation,
                    e.Size,
                    e.ClientSelectionRectangle,
                    e.Mgr,
                    e.Client,
                    e.Point,
                    e.ViewerRotation,
                    e.Oval,
                    points);

            //Location should be in meters already as it comes from the unforked class.Point and size should be in meters as well.
            this.AreaSelection = args;
            // The drag data carries the location as it is, the size converted to the base type and
            // the viewer rotation.
            ViewerDragData dragData = new ViewerDragData(args.Location.X, args.Location.Y, args.Size.Width.ToBaseType(), args.Size.Height.ToBaseType(), args.ViewerRotation.ToBaseType());
            this.AreaSelectionMade?.Invoke(
                this,
                new AreaSelectionMadeEventArgs(
                    dragData, 
                    e.ClientSelectionRectangle,
                    new System.Windows.Point(e.Location.X,e.Location.Y),
                    e.Size
                    ));

            // Every tool except MoveResize (or none) clears the selection immediately. Tools not listed here
            // leave the selection in place.
            switch (CurrentTool)
            {
                case ViewerTool.MoveResize:
                case ViewerTool.None:
                    // MoveResize and None open the shared "selectionContextMenu" resource with
                    // this control's DataContext. The selection stays until the menu closes and
                    // menu_Closed clears it.
                    var menu = this.Resources["selectionContextMenu"] as System.Windows.Controls.ContextMenu;
                    menu.DataContext = this.DataContext;
                    menu.IsOpen = true;
                    menu.Closed += menu_Closed;
                    break;
                case ViewerTool.ZoomToSelection:
                    // ZoomToSelection executes its command without a CanExecute check and then
                    // clears the selection.
                    ZoomToSelectionCommand.Execute(args);
                    this.ClearSelectedArea();
                    break;
                case ViewerTool.SaveImage:
                    // SaveImage, GetImage and StitchSelection check CanExecute, show a warning
                    // when it is false and clear the selection either way.
                    if (this.SaveImageCommand.CanExecute(args))
                    {
                        this.SaveImageCommand.Execute(args);
                    }
                    else
                    {
                        dialogService?.ShowMessage("Warning", "The selected image area cannot be saved.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Warning);
                    }
                    this.ClearSelectedArea();
                    break;
                case ViewerTool.GetImage:
                    if (this.GetImageCommand.CanExecute(args))
                    {
                        this.GetImageCommand.Execute(args);
                    }
                    else
                    {
                        dialogService?.ShowMessage("Warning", "Unable to get the selected image area.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Warning);
                    }
                    this.ClearSelectedArea();
                    break;
                case ViewerTool.StitchSelection:
                    if (this.StitchSelectionCommand.CanExecute(args))
                    {
                        this.StitchSelectionCommand.Execute(args);
                    }
                    else
                    {
                        dialogService?.ShowMessage("Warning",
                                string.Format("The selected area cannot be stitched. The selection must include a tile set selected in the layer tree."),
                                MessageDialog.ButtonPreset.Ok,
                                MessageDialog.DialogIcon.Warning);
                    }
                    // clear selection because we don't leave this menu open
                    this.ClearSelectedArea();
                    break;
                // GetStageRegion only clears the drawn area; the region itself has already gone
                // out through AreaSelection and AreaSelectionMade, and goes to
                // AreaSelectionDoneCommand below.
                case ViewerTool.GetStageRegion:
                    this.ClearSelectedArea();
                    break;
            }

            this.AreaSelectionDoneCommand.Execute(args);
        }

        private void drawingLayer_AnnotationDrawn(object sender, DrawingLayer.AnnotationDrawnEventArgs e)
        {
            if (NewAnnotationCommand != null)
            {
                // Annotations and measurements are forwarded only when their command is set.
                var args = new AnnotationDrawnEventArgs(e.Origin, e.Size, e.ViewerRotation);
                NewAnnotationCommand.Execute(args);
            }
        }

        private void drawingLayer_MeasurementDrawn(object sender, DrawingLayer.MeasurementDrawnEventArgs e)
        {
            if (NewMeasurementCommand != null)
            {
                NewMeasurementCommand.Execute(new MeasurementDrawnEventArgs(e.Measurement, e.Points, e.ViewerRotation));
            }

            // After a measurement the tool always returns to MoveResize, even when no command is
            // bound.
            CurrentTool = ViewerTool.MoveResize;
        }

        /// <summary>
        /// Detaches itself before clearing, so each opening of the shared resource menu has exactly
        /// one Closed handler.
        /// </summary>
        void menu_Closed(object sender, System.Windows.RoutedEventArgs e)
        {
            ((ContextMenu)sender).Closed -= this.menu_Closed;
            this.ClearSelectedArea();
        }

        private void ClearSelectedArea()
        {
            this.drawingLayer.UnSelectDrawingLayer();
        }

        private void displayClientControl_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                // The tile selector and the layer selector see the double click first; the stage
                // is then driven to the clicked point.
                tileSelector.DoubleClicked();
                selectionLayer.DoubleClicked();

                // DoubleClickCommand receives the click as a stage PointD and runs only if
                // CanExecute(null) is true.
                var command = DoubleClickCommand;
                if (command != null && command.CanExecute(null))
                {
                    var stagePos = ViewportTransform.ViewToStage(e.Location);

                    DoubleClickCommand.Execute(stagePos);
                }
            }
            catch (Exception exc)
            {
                var BigErrorText = string.Format("Failed to drive stage to the requested location: {0}", e.Location);
                Maps.Plugins.Services.Log.Error(BigErrorText, exc);
                dialogService.ShowUnexpectedError(BigErrorText, exc, true);
                // The error is logged and shown, then rethrown to the WinForms event caller.
                throw;
            }
        }

        private void displayClientControl_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            Position stageClickPos, derotatedStageClickPos;
            PointD derotatedPointClick;

            try
            {
                // The click is converted to stage meters once, and stageClickPos uses StageR as
                // its R.
                PointD stageClick = ViewportTransform.ViewToStage(e.Location);
                stageClickPos = new Position(Length.FromMeters(stageClick.X),
                    Length.FromMeters(stageClick.Y), default(Length?), ViewportTransform.StageR.ToBaseType(),
                    default(Rendario.Applications.Perseus.Base.Types.Angle?), default(Rendario.Applications.Perseus.Base.Types.Angle?));

                // A non-left click in StampTileSet leaves the tool. CurrentTool is then
                // MoveResize, so the same click goes on to the context-menu branch below.
                if (CurrentTool == ViewerTool.StampTileSet && (e.Button != System.Windows.Forms.MouseButtons.Left) )
                {
                    this.CurrentTool = ViewerTool.MoveResize;
                }
                // A left click that did not end a pan stamps a tile set at the stage point; here
                // NewTileSetCommand receives a PointD rather than event arguments.
                if (CurrentTool == ViewerTool.StampTileSet && !dragged)
                {
                    NewTileSetCommand.Execute(stageClick);
                }
                else if (Data != null)
                {
                    //rotate to the correct coordinates not current stage coordinates. this causes a bug.
                    var rot = new Matrix();
                    //clockwise is to the right. Counter clock-wise is to the left
                    rot.Rotate(-this.ViewportTransform.GetViewerRotation().GetValue(AngleUnit.Degrees));
                    // Rotates the stage click by minus the viewer rotation about the stage origin;
                    // at 90° the click (1, 0) gives (0, -1).
                    var origin = new System.Windows.Point[1] { new System.Windows.Point(stageClick.X, stageClick.Y) };
                    rot.Transform(origin);
                    derotatedPointClick = new PointD(origin[0].X, origin[0].Y);
                    
                    // The derotated position's R is StageR plus the viewer rotation.
                    derotatedStageClickPos = new Position(Length.FromMeters(derotatedPointClick.X),
                    Length.FromMeters(derotatedPointClick.Y), default(Length?),
                                  (ViewportTransform.StageR.ToBaseType() + this.ViewportTransform.GetViewerRotation().ToBaseType()),
                                  default(Rendario.Applications.Perseus.Base.Types.Angle?), default(Rendario.Applications.Perseus.Base.Types.Angle?));

                    // The context menu opens only for a right click without Shift, when the host
                    // has a menu, ContextMenuService.IsEnabled is true and no area is being
                    // selected.
                    if (e.Button == System.Windows.Forms.MouseButtons.Right && !ShiftPressed && windowsFormsHost.ContextMenu != null 
                        && (bool)this.GetValue(ContextMenuService.IsEnabledProperty) && !drawingLayer.IsAreaInSelection)
                    {
                        // the PlacementTarget should point to the host, otherwise cannot find "AutoFocus", "ZeroPosition", "AutoFind" StaticResources
                        windowsFormsHost.ContextMenu.PlacementTarget = windowsFormsHost;

                        // Modify stage parameter on top-depth menu items using ContextMenu.MenuFullyInitialized event.
                        PerseusContextMenu senderContextMenu = windowsFormsHost.ContextMenu as PerseusContextMenu;

                        // The handler captures this click's two positions and rewrites the tagged
                        // top-level items and their children.
                        EventHandler menuInitializedEventHandler = new EventHandler((object o, EventArgs arg) =>
                        {
                            foreach (var item in windowsFormsHost.ContextMenu.Items)
                            {
                                // Since the EventHandler is only hooked up when the context menu opens, nothing is needed here like in ShowSelectedTileSubMenu
                                if (item is MenuItem menuItem)
                                {
                                    PopulateStageParameters(menuItem, stageClickPos, derotatedStageClickPos);
                                }
                            }
                        });

                        // The handler is attached just before IsOpen is set and removed in the
                        // finally block right after, so it acts only while this opening runs and
                        // cannot outlive the click.
                        try
                        {
                            senderContextMenu.MenuFullyInitialized += menuInitializedEventHandler;
                            windowsFormsHost.ContextMenu.IsOpen = true;
                        }
                        finally
                        {
                            senderContextMenu.MenuFullyInitialized -= menuInitializedEventHandler;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                var BigErrorText = "Failed to process the mouse click on the viewer.";
                Maps.Plugins.Services.Log.Error(BigErrorText, exc);
                dialogService.ShowUnexpectedError(BigErrorText, exc, true);
                throw;
            }
            finally
            {
                // Cleared after every click, whether it succeeded or threw.
                dragged = false;
            }
        }

        /// <summary>
        /// SelectLayerCommand is not in the SetViewModelBindings map, so the host must set or bind
        /// it; while it is null, layer selections are not forwarded.
        /// </summary>
        private void selectionLayer_LayerSelected(object sender, ItemSelectArgs e)
        {
            if (SelectLayerCommand != null)
            {
                SelectLayerCommand.Execute(e);
            }
        }
        #endregion

        #region Dependency Properties
        /// <summary>
        /// Properties registered without metadata start as null, false or zero. WPF bindings write
        /// through SetValue and bypass the CLR wrappers, so reactions to a change belong in
        /// OnPropertyChanged and not in the setters.
        /// </summary>
        public static DependencyProperty PluginContainerProperty = DependencyProperty.Register("PluginContainer", typeof(IPluginContainer), typeof(ViewerControl));

        public static DependencyProperty DeleteCommandProperty = DependencyProperty.Register("DeleteCommand", typeof(ICommand), typeof(ViewerControl));
        public static DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register("DoubleClickCommand", typeof(ICommand), typeof(ViewerControl));
        public static DependencyProperty NewTileSetCommandProperty = DependencyProperty.Register("NewTileSetCommand", typeof(ICommand), typeof(ViewerControl));
        public static DependencyProperty ResizeTileSetCommandProperty = DependencyProperty.Register("ResizeTileSetCommand", typeof(ICommand), typeof(ViewerControl));
        public static DependencyProperty NewAnnotationCommandProperty = DependencyProperty.Register("NewAnnotationCommand", typeof(ICommand), typeof(ViewerControl));
        public static DependencyProperty NewMeasurementCommandProperty = DependencyProperty.Register("NewMeasurementCommand", typeof(ICommand), typeof(ViewerControl));
        public static readonly DependencyProperty ZoomToSelectionCommandProperty =DependencyProperty.Register("ZoomToSelectionCommand",typeof(ICommand),typeof(ViewerControl));
        public static readonly DependencyProperty SaveImageCommandProperty =DependencyProperty.Register("SaveImageCommand",typeof(ICommand),typeof(ViewerControl));
        public static readonly DependencyProperty GetImageCommandProperty =DependencyProperty.Register("GetImageCommand",typeof(ICommand),typeof(ViewerControl));
        public static readonly DependencyProperty AreaSelectionDoneCommandProperty =DependencyProperty.Register("AreaSelectionDoneCommand",typeof(ICommand),typeof(ViewerControl));
        public static readonly DependencyProperty StitchSelectionCommandProperty =DependencyProperty.Register("StitchSelectionCommand",typeof(ICommand),typeof(ViewerControl));
        public static DependencyProperty AreaSelectedCommandProperty = DependencyProperty.Register("AreaSelectedCommand", typeof(ICommand), typeof(ViewerControl));
        public static DependencyProperty SelectLayerCommandProperty = DependencyProperty.Register("SelectLayerCommand", typeof(ICommand), typeof(ViewerControl));

        public ICommand DeleteCommand
        {
            get { return (ICommand)GetValue(DeleteCommandProperty); }
            set { SetValue(DeleteCommandProperty, value); }
        }

        public ICommand DoubleClickCommand
        {
            get { return (ICommand)GetValue(DoubleClickCommandProperty); }
            set { SetValue(DoubleClickCommandProperty, value); }
        }

        public ICommand NewTileSetCommand
        {
            get { return (ICommand)GetValue(NewTileSetCommandProperty); }
            set { SetValue(NewTileSetCommandProperty, value); }
        }

        public ICommand ResizeTileSetCommand
        {
            get { return (ICommand)GetValue(ResizeTileSetCommandProperty); }
            set { SetValue(ResizeTileSetCommandProperty, value); }
        }

        public ICommand NewAnnotationCommand
        {
            get { return (ICommand)GetValue(NewAnnotationCommandProperty); }
            set { SetValue(NewAnnotationCommandProperty, value); }
        }

        public ICommand NewMeasurementCommand
        {
            get { return (ICommand)GetValue(NewMeasurementCommandProperty); }
            set { SetValue(NewMeasurementCommandProperty, value); }
        }

        public ICommand ZoomToSelectionCommand
        {
            get { return (ICommand)GetValue(ZoomToSelectionCommandProperty); }
            set { SetValue(ZoomToSelectionCommandProperty, value); }
        }

        public ICommand SaveImageCommand
        {
            get { return (ICommand)GetValue(SaveImageCommandProperty); }
            set { SetValue(SaveImageCommandProperty, value); }
        }

        public ICommand GetImageCommand
        {
            get { return (ICommand)GetValue(GetImageCommandProperty); }
            set { SetValue(GetImageCommandProperty, value); }
        }

        public ICommand AreaSelectionDoneCommand
        {
            get { return (ICommand)GetValue(AreaSelectionDoneCommandProperty); }
            set { SetValue(AreaSelectionDoneCommandProperty, value); }
        }

        public ICommand StitchSelectionCommand
        {
            get { return (ICommand)GetValue(StitchSelectionCommandProperty); }
            set { SetValue(StitchSelectionCommandProperty, value); }
        }

        public ICommand AreaSelectedCommand
        {
            get { return (ICommand)GetValue(AreaSelectedCommandProperty); }
            set { SetValue(AreaSelectedCommandProperty, value); }
        }

        public ICommand SelectLayerCommand
        {
            get { return (ICommand)GetValue(SelectLayerCommandProperty); }
            set { SetValue(SelectLayerCommandProperty, value); }
        }

        public static DependencyProperty StageDiameterProperty = DependencyProperty.Register("StageDiameter", typeof(Rendario.Types.Length), typeof(ViewerControl));
        public static DependencyProperty StageLimitsProperty = DependencyProperty.Register("StageLimits", typeof(Rendario.Applications.SAL.Limits<Rendario.Applications.SAL.Position>?), typeof(ViewerControl));
        /// <summary>
        /// StageDiameter, StageLimits, CurrentStagePosition and MicroscopeFieldOfView are copied
        /// into the drawing layer; CurrentStagePosition also supplies the Z and R for free-hand
        /// paths and the R used by UpdateActualFieldOfView.
        /// </summary>
        public static DependencyProperty CurrentStagePositionProperty = DependencyProperty.Register("CurrentStagePosition", typeof(Rendario.Applications.SAL.Position), typeof(ViewerControl));
        public static DependencyProperty MicroscopeFieldOfViewProperty = DependencyProperty.Register("MicroscopeFieldOfView", typeof(FovRectangle), typeof(ViewerControl));

        public Rendario.Types.Length StageDiameter
        {
            get { return (Rendario.Types.Length)GetValue(StageDiameterProperty); }
            set { SetValue(StageDiameterProperty, value); }
        }

        public Rendario.Applications.SAL.Limits<Rendario.Applications.SAL.Position>? StageLimits
        {
            get { return (Rendario.Applications.SAL.Limits<Rendario.Applications.SAL.Position>?)GetValue(StageLimitsProperty); }
            set { SetValue(StageLimitsProperty, value); }
        }

        public Rendario.Applications.SAL.Position CurrentStagePosition
        {
            get { return (Rendario.Applications.SAL.Position)GetValue(CurrentStagePositionProperty); }
            set { SetValue(CurrentStagePositionProperty, value); }
        }

        public FovRectangle MicroscopeFieldOfView
        {
            get { return (FovRectangle)GetValue(MicroscopeFieldOfViewProperty); }
            set { SetValue(MicroscopeFieldOfViewProperty, value); }
        }

        /// <summary>
        /// CurrentFieldOfView is the target the view centres and zooms on at each change.
        /// ActualFieldOfView and DerotatedActualFieldOfView are outputs computed from the visible
        /// area and written back to the view model.
        /// </summary>
        public static DependencyProperty CurrentFieldOfViewProperty = DependencyProperty.Register("CurrentFieldOfView", typeof(FovRectangle), typeof(ViewerControl));
        public static DependencyProperty HighlightFovProperty = DependencyProperty.Register("HighlightFov", typeof(FovRectangle), typeof(ViewerControl));
        public static DependencyProperty ActualFieldOfViewProperty = DependencyProperty.Register("ActualFieldOfView", typeof(FovRectangle), typeof(ViewerControl));
        public static DependencyProperty DerotatedActualFieldOfViewProperty = DependencyProperty.Register("DerotatedActualFieldOfView", typeof(FovRectangle), typeof(ViewerControl));
        public static DependencyProperty ViewerRotationProperty = DependencyProperty.Register("ViewerRotation", typeof(Angle), typeof(ViewerControl));
        /// <summary>
        /// With the null default, the pan-and-zoom layer gets no rotation limit; a set angle is
        /// passed on as degrees in a float.
        /// </summary>
        public static DependencyProperty MinRotationLimitProperty =
            DependencyProperty.Register("MinRotationLimit", typeof(Angle), typeof(ViewerControl), new PropertyMetadata(null));
        public static DependencyProperty MaxRotationLimitProperty =
            DependencyProperty.Register("MaxRotationLimit", typeof(Angle), typeof(ViewerControl), new PropertyMetadata(null));
        public static DependencyProperty LinkedWithScanRotationProperty =
            DependencyProperty.Register("LinkedWithScanRotation", typeof(bool), typeof(ViewerControl));
        public static DependencyProperty ProjectDataProperty = DependencyProperty.Register("ProjectData", typeof(PerseusProject), typeof(ViewerControl));
        /// <summary>
        /// Data goes to the drawing, layer-selection and hit-test layers and is flattened by Pick;
        /// LayerIgnoreList goes to the drawing layer, the tile selector and the layer selector.
        /// </summary>
        public static DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(IList<ILayer>), typeof(ViewerControl));
        public static DependencyProperty LayerIgnoreListProperty = DependencyProperty.Register("LayerIgnoreList", typeof(IList<ILayer>), typeof(ViewerControl));

        public FovRectangle CurrentFieldOfView
        {
            get { return (FovRectangle)GetValue(CurrentFieldOfViewProperty); }
            set { SetValue(CurrentFieldOfViewProperty, value); }
        }

        public FovRectangle HighlightFov
        {
            get { return (FovRectangle)GetValue(HighlightFovProperty); }
            set { SetValue(HighlightFovProperty, value); }
        }

        public FovRectangle ActualFieldOfView
        {
            get { return (FovRectangle)GetValue(ActualFieldOfViewProperty); }
            set { SetValue(ActualFieldOfViewProperty, value); }
        }

        public FovRectangle DerotatedActualFieldOfView
        {
            get { return (FovRectangle)GetValue(DerotatedActualFieldOfViewProperty); }
            set { SetValue(DerotatedActualFieldOfViewProperty, value); }
        }

        public Angle ViewerRotation
        {
            get { return (Angle)GetValue(ViewerRotationProperty); }
            set { SetValue(ViewerRotationProperty, value); }
        }

        public Angle MinRotationLimit
        {
            get { return (Angle)GetValue(MinRotationLimitProperty); }
            set { SetValue(MinRotationLimitProperty, value); }
        }

        public Angle MaxRotationLimit
        {
            get { return (Angle)GetValue(MaxRotationLimitProperty); }
            set { SetValue(MaxRotationLimitProperty, value); }
        }

        public bool LinkedWithScanRotation
        {
            get { return (bool)GetValue(LinkedWithScanRotationProperty); }
            set { SetValue(LinkedWithScanRotationProperty, value); }
        }

        public PerseusProject ProjectData
        {
            get { return (PerseusProject)GetValue(ProjectDataProperty); }
            set { SetValue(ProjectDataProperty, value); }
        }

        public IList<ILayer> Data
        {
            get { return (IList<ILayer>)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public IList<ILayer> LayerIgnoreList
        {
            get { return (IList<ILayer>)GetValue(LayerIgnoreListProperty); }
            set { SetValue(LayerIgnoreListProperty, value); }
        }

        /// <summary>
        /// ActiveLayer goes to the layer selector and drawing layer as it is; the tile selector
        /// gets it only when it is a TileLayer and the alignment layer only when it is an
        /// IDragLayer, otherwise null.
        /// </summary>
        public static DependencyProperty ActiveLayerProperty = DependencyProperty.Register("ActiveLayer", typeof(ILayer), typeof(ViewerControl));
        public static DependencyProperty ImagePyramidProviderProperty = DependencyProperty.Register("ImagePyramidProvider", typeof(IImagePyramidProvider), typeof(ViewerControl));
        public static DependencyProperty DataIsDirtyProperty = DependencyProperty.Register("DataIsDirty", typeof(bool), typeof(ViewerControl));
        /// <summary>
        /// Only a change of these counters matters: DirtyDataCounter repaints, RulerClearCounter
        /// clears the ruler and AngleMeasurementClearCounter clears the angle measurement, so a
        /// view model changes the number to trigger the action.
        /// </summary>
        public static DependencyProperty DirtyDataCounterProperty = DependencyProperty.Register("DirtyDataCounter", typeof(int), typeof(ViewerControl));
        public static DependencyProperty RulerClearCounterProperty = DependencyProperty.Register("RulerClearCounter", typeof(int), typeof(ViewerControl));
        public static DependencyProperty AngleMeasurementClearCounterProperty = DependencyProperty.Register("AngleMeasurementClearCounter", typeof(int), typeof(ViewerControl));
        /// <summary>
        /// Each change of CurrentTool installs that tool's bindings and cursor through InstallTool.
        /// </summary>
        public static DependencyProperty CurrentToolProperty = DependencyProperty.Register("CurrentTool", typeof(ViewerTool), typeof(ViewerControl));
        public static DependencyProperty AlignmentModeProperty = DependencyProperty.Register("AlignmentMode", typeof(AlignmentMode), typeof(ViewerControl));
        public static DependencyProperty AlignmentPoint1EnabledProperty = DependencyProperty.Register("AlignmentPoint1Enabled", typeof(bool), typeof(ViewerControl));
        public static DependencyProperty AlignmentPoint2EnabledProperty = DependencyProperty.Register("AlignmentPoint2Enabled", typeof(bool), typeof(ViewerControl));
        public static DependencyProperty AlignmentPoint3EnabledProperty = DependencyProperty.Register("AlignmentPoint3Enabled", typeof(bool), typeof(ViewerControl));
        /// <summary>
        /// AnimationEnabled is forwarded to the pan-and-zoom layer and also gates animated centring
        /// in CenterInView.
        /// </summary>
        public static DependencyProperty AnimationEnabledProperty = DependencyProperty.Register("AnimationEnabled", typeof(bool), typeof(ViewerControl));
        public static DependencyProperty SelectedTileCrosshairEnabledProperty = DependencyProperty.Register("SelectedTileCrosshairEnabled", typeof(bool), typeof(ViewerControl));
        public static DependencyProperty CursorColorProperty = DependencyProperty.Register("CursorColor", typeof(System.Windows.Media.Color), typeof(ViewerControl));
        public static DependencyProperty MapsFontSizeProperty = DependencyProperty.Register("MapsFontSize", typeof(int), typeof(ViewerControl));
        public static DependencyProperty MapsFontFamilyProperty = DependencyProperty.Register("MapsFontFamily", typeof(System.Drawing.FontFamily), typeof(ViewerControl));
        public static DependencyProperty MapsBoldTextProperty = DependencyProperty.Register("MapsBoldText", typeof(bool), typeof(ViewerControl));
        public static DependencyProperty MapsItalicTextProperty = DependencyProperty.Register("MapsItalicText", typeof(bool), typeof(ViewerControl));
        public static DependencyProperty AlignmentPoint1Property = DependencyProperty.Register("AlignmentPoint1", typeof(System.Windows.Point), typeof(ViewerControl));
        public static DependencyProperty AlignmentPoint2Property = DependencyProperty.Register("AlignmentPoint2", typeof(System.Windows.Point), typeof(ViewerControl));
        public static DependencyProperty AlignmentPoint3Property = DependencyProperty.Register("AlignmentPoint3", typeof(System.Windows.Point), typeof(ViewerControl));
        public static DependencyProperty IgnoreLayerVisibilityProperty = DependencyProperty.Register("IgnoreLayerVisibility", typeof(bool), typeof(ViewerControl));
        /// <summary>
        /// AreaSelection holds the last drawn area with its rotated corners; it is written by
        /// drawingLayer_AreaSelected and flows out through its TwoWay binding.
        /// </summary>
        public static DependencyProperty AreaSelectionProperty = DependencyProperty.Register("AreaSelection", typeof(AreaSelectionEventArgs), typeof(ViewerControl));
        public static DependencyProperty HitLayersProperty = DependencyProperty.Register("HitLayers", typeof(IList<IVisibleLayer>), typeof(ViewerControl));
        public static DependencyProperty ImageDataCacheEnabledProperty = DependencyProperty.Register("ImageDataCacheEnabled", typeof(bool), typeof(ViewerControl));
        /// <summary>
        /// Both default to false; the off-screen layers in GetSelection_Internal copy these
        /// settings from the live drawing layer.
        /// </summary>
        public static readonly DependencyProperty HideAllAnnotationsProperty = DependencyProperty.Register("HideAllAnnotations", typeof(bool), typeof(ViewerControl), new UIPropertyMetadata(false));
        public static readonly DependencyProperty ShowAnnotationsOnTopProperty = DependencyProperty.Register("ShowAnnotationsOnTop", typeof(bool), typeof(ViewerControl), new UIPropertyMetadata(false));
        public static DependencyProperty UseWaitCursorProperty = DependencyProperty.Register("UseWaitCursor", typeof(bool), typeof(ViewerControl));
        public static DependencyProperty ShowLayerAnnotationsProperty = DependencyProperty.Register("ShowLayerAnnotations", typeof(bool), typeof(ViewerControl));
        /// <summary>
        /// With the null default every profile-driven binding in SetControlBindings is skipped,
        /// including the MoveResize functions; the tool mouse buttons and the pan-and-zoom bindings
        /// are still applied.
        /// </summary>
        public static readonly DependencyProperty CurrentInputProfilProperty = DependencyProperty.Register("CurrentInputProfil", typeof(InputsProfil), typeof(ViewerControl), new PropertyMetadata(null));
        public static readonly DependencyProperty IsMiniViewerProperty = DependencyProperty.Register("IsMiniViewer", typeof(bool), typeof(ViewerControl));
        /// <summary>
        /// Defaults to true and is forwarded to the pan-and-zoom layer on change.
        /// </summary>
        public static readonly DependencyProperty RotationAdjustmentIsAllowedProperty = DependencyProperty.Register("RotationAdjustmentIsAllowed", typeof(bool), typeof(ViewerControl), new PropertyMetadata(true));

        public ILayer ActiveLayer
        {
            get { return (ILayer)GetValue(ActiveLayerProperty); }
            set { SetValue(ActiveLayerProperty, value); }
        }

        public IImagePyramidProvider ImagePyramidProvider
        {
            get { return (IImagePyramidProvider)GetValue(ImagePyramidProviderProperty); }
            set { SetValue(ImagePyramidProviderProperty, value); }
        }

        public bool DataIsDirty
        {
            get { return (bool)GetValue(DataIsDirtyProperty); }
            set { SetValue(DataIsDirtyProperty, value); }
        }

        public int DirtyDataCounter
        {
            get { return (int)GetValue(DirtyDataCounterProperty); }
            set { SetValue(DirtyDataCounterProperty, value); }
        }

        public bool RulerClearCounter
        {
            get { return (bool)GetValue(RulerClearCounterProperty); }
            set { SetValue(RulerClearCounterProperty, value); }
        }

        public bool AngleMeasurementClearCounter
        {
            get { return (bool)GetValue(AngleMeasurementClearCounterProperty); }
            set { SetValue(AngleMeasurementClearCounterProperty, value); }
        }

        public ViewerTool CurrentTool
        {
            get { return (ViewerTool)GetValue(CurrentToolProperty); }
            set { SetValue(CurrentToolProperty, value); }
        }

        public AlignmentMode AlignmentMode
        {
            get { return (AlignmentMode)GetValue(AlignmentModeProperty); }
            set { SetValue(AlignmentModeProperty, value); }
        }

        public bool AlignmentPoint1Enabled
        {
            get { return (bool)GetValue(AlignmentPoint1EnabledProperty); }
            set { SetValue(AlignmentPoint1EnabledProperty, value); }
        }

        public bool AlignmentPoint2Enabled
        {
            get { return (bool)GetValue(AlignmentPoint2EnabledProperty); }
            set { SetValue(AlignmentPoint2EnabledProperty, value); }
        }

        public bool AlignmentPoint3Enabled
        {
            get { return (bool)GetValue(AlignmentPoint3EnabledProperty); }
            set { SetValue(AlignmentPoint3EnabledProperty, value); }
        }

        public bool AnimationEnabled
        {
            get { return (bool)GetValue(AnimationEnabledProperty); }
            set { SetValue(AnimationEnabledProperty, value); }
        }

        public bool SelectedTileCrosshairEnabled
        {
            get { return (bool) GetValue(SelectedTileCrosshairEnabledProperty); }
            set { SetValue(SelectedTileCrosshairEnabledProperty, value); }
        }

        public System.Windows.Media.Color CursorColor
        {
            get { return (System.Windows.Media.Color)GetValue(CursorColorProperty); }
            set { SetValue(CursorColorProperty, value); }
        }

        public int MapsFontSize
        {
            get { return (int)GetValue(MapsFontSizeProperty); }
            set { SetValue(MapsFontSizeProperty, value); }
        }

        public System.Drawing.FontFamily MapsFontFamily
        {
            get { return (System.Drawing.FontFamily)GetValue(MapsFontFamilyProperty); }
            set { SetValue(MapsFontFamilyProperty, value); }
        }

        public bool MapsBoldText
        {
            get { return (bool)GetValue(MapsBoldTextProperty); }
            set { SetValue(MapsBoldTextProperty, value); }
        }

        public bool MapsItalicText
        {
            get { return (bool)GetValue(MapsItalicTextProperty); }
            set { SetValue(MapsItalicTextProperty, value); }
        }

        public System.Windows.Point AlignmentPoint1
        {
            get { return (System.Windows.Point)GetValue(AlignmentPoint1Property); }
            set { SetValue(AlignmentPoint1Property, value); }
        }

        public System.Windows.Point AlignmentPoint2
        {
            get { return (System.Windows.Point)GetValue(AlignmentPoint2Property); }
            set { SetValue(AlignmentPoint2Property, value); }
        }

        public System.Windows.Point AlignmentPoint3
        {
            get { return (System.Windows.Point)GetValue(AlignmentPoint3Property); }
            set { SetValue(AlignmentPoint3Property, value); }
        }

        public bool IgnoreLayerVisibility
        {
            get { return (bool)GetValue(IgnoreLayerVisibilityProperty); }
            set { SetValue(IgnoreLayerVisibilityProperty, value); }
        }

        public AreaSelectionEventArgs AreaSelection
        {
            get { return (AreaSelectionEventArgs)GetValue(AreaSelectionProperty); }
            set { SetValue(AreaSelectionProperty, value); }
        }


        public IList<IVisibleLayer> HitLayers
        {
            get { return (IList<IVisibleLayer>)GetValue(HitLayersProperty); }
            set { SetValue(HitLayersProperty, value); }
        }

        public bool ImageDataCacheEnabled
        {
            get { return (bool)GetValue(ImageDataCacheEnabledProperty); }
            set { SetValue(ImageDataCacheEnabledProperty, value); }
        }

        public bool HideAllAnnotations
        {
            get { return (bool)GetValue(HideAllAnnotationsProperty); }
            set { SetValue(HideAllAnnotationsProperty, value); }
        }

        public bool ShowAnnotationsOnTop
        {
            get { return (bool)GetValue(ShowAnnotationsOnTopProperty); }
            set { SetValue(ShowAnnotationsOnTopProperty, value); }
        }

        public bool UseWaitCursor
        {
            get { return (bool)GetValue(UseWaitCursorProperty); }
            set { SetValue(UseWaitCursorProperty, value); }
        }

        public bool ShowLayerAnnotations
        {
            get { return (bool)GetValue(ShowLayerAnnotationsProperty); }
            set { SetValue(ShowLayerAnnotationsProperty, value); }
        }

        public InputsProfil CurrentInputProfil
        {
            get { return (InputsProfil)GetValue(CurrentInputProfilProperty); }
            set { SetValue(CurrentInputProfilProperty, value); }
        }

        public bool IsMiniViewer
        {
            get { return (bool)GetValue(IsMiniViewerProperty); }
            set { SetValue(IsMiniViewerProperty, value); }
        }

        /// <summary>
        /// Determines if rotating the viewer is allowed on corresponding system configuration
        /// </summary>
        public bool RotationAdjustmentIsAllowed
        {
            get { return (bool)GetValue(RotationAdjustmentIsAllowedProperty); }
            set { SetValue(RotationAdjustmentIsAllowedProperty, value); }
        }
        #endregion

        #region property and depandancy property handleing


        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // The branches below assume InitializeDisplayClient has created the layers, which does
            // not happen in the designer.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // Each branch forwards one changed property to the layers that use it; a property with
            // no branch is only stored.
            if (e.Property.Equals(AlignmentModeProperty))
            {
                // Alignment drawing is on for every mode except None and Holder.
                drawingLayer.AlignmentModeEnabled = AlignmentMode != AlignmentMode.None && AlignmentMode != AlignmentMode.Holder;
            }
            else if (e.Property.Equals(SelectedTileCrosshairEnabledProperty))
            {
                drawingLayer.SelectedTileCrosshairEnabled = SelectedTileCrosshairEnabled;
            }
            else if (e.Property.Equals(StageDiameterProperty))
            {
                drawingLayer.StageDiameter = StageDiameter;
            }
            else if (e.Property.Equals(StageLimitsProperty))
            {
                drawingLayer.StageLimits = StageLimits;
            }
            else if (e.Property.Equals(CurrentStagePositionProperty))
            {
                drawingLayer.CurrentStagePosition = CurrentStagePosition;
            }
            else if (e.Property.Equals(MicroscopeFieldOfViewProperty))
            {
                drawingLayer.CurrentFieldOfView = MicroscopeFieldOfView;
            }
            else if (e.Property.Equals(DataProperty))
            {
                // The same list reference is handed to three layers.
                drawingLayer.Data = Data;
                selectionLayer.AllLayers = Data;
                hitLayer.AllLayers = Data;
            }
            else if (e.Property.Equals(LayerIgnoreListProperty))
            {
                drawingLayer.LayerIgnoreList = LayerIgnoreList;
                tileSelector.IgnoredLayers = LayerIgnoreList;
                selectionLayer.IgnoredLayers = LayerIgnoreList;
            }
            else if (e.Property.Equals(ProjectDataProperty))
            {
                drawingLayer.ProjectData = ProjectData;
            }
            else if (e.Property.Equals(ActiveLayerProperty))
            {
                // ActiveLayer casts: TileLayer for the tile selector and IDragLayer for the
                // alignment layer, null for other layer types.
                tileSelector.ActiveTileLayer = ActiveLayer as TileLayer;
                selectionLayer.ActiveLayer = ActiveLayer;
                drawingLayer.ActiveLayer = ActiveLayer;
                draggingAlignLayer.ActiveLayer = ActiveLayer as IDragLayer;
            }
            else if (e.Property.Equals(ImagePyramidProviderProperty))
            {
                drawingLayer.ImagePyramidProvider = ImagePyramidProvider;
            }
            else if (e.Property.Equals(DataIsDirtyProperty))
            {
            }
            else if (e.Property.Equals(DirtyDataCounterProperty))
            {
                drawingLayer.Invalidate();
            }
            else if (e.Property.Equals(UseWaitCursorProperty))
            {
                drawingLayer.UseWaitCursor = UseWaitCursor;
                // When the wait cursor is switched off, both FOVs are recomputed.
                if (!UseWaitCursor)
                {
                    UpdateActualFieldOfView();
                }
            }
            else if (e.Property.Equals(CurrentToolProperty))
            {
                // InstallTool unbinds the previous tool through lastInstalledTool before binding
                // the new one.
                InstallTool(CurrentTool);
            }
            else if (e.Property.Equals(ShowLayerAnnotationsProperty))
            {
                drawingLayer.ShowLayerAnnotations = ShowLayerAnnotations;
            }
            else if (e.Property.Equals(RulerClearCounterProperty))
            {
                drawingLayer.ClearRuler();
            }
            else if (e.Property.Equals(AngleMeasurementClearCounterProperty))
            {
                drawingLayer.ClearAngleMeasurement();
            }
            else if (e.Property.Equals(AnimationEnabledProperty))
            {
                panAndZoomLayer.AnimationEnabled = AnimationEnabled;
            }
            else if (e.Property.Equals(CursorColorProperty))
            {
                drawingLayer.CursorColor = ColorToWinFormsColor(CursorColor);
            }
            else if (e.Property.Equals(AlignmentPoint1Property))
            {
                drawingLayer.AlignmentPoint1 = AlignmentPoint1;
            }
            else if (e.Property.Equals(AlignmentPoint2Property))
            {
                drawingLayer.AlignmentPoint2 = AlignmentPoint2;
            }
            else if (e.Property.Equals(AlignmentPoint3Property))
            {
                drawingLayer.AlignmentPoint3 = AlignmentPoint3;
            }
            else if (e.Property.Equals(AlignmentPoint1EnabledProperty))
            {
                drawingLayer.AlignmentPoint1Enabled = AlignmentPoint1Enabled;
            }
            else if (e.Property.Equals(AlignmentPoint2EnabledProperty))
            {
                drawingLayer.AlignmentPoint2Enabled = AlignmentPoint2Enabled;
            }
            else if (e.Property.Equals(AlignmentPoint3EnabledProperty))
            {
                drawingLayer.AlignmentPoint3Enabled = AlignmentPoint3Enabled;
            }
            else if (e.Property.Equals(CurrentFieldOfViewProperty))
            {
                RefreshFieldOfView();
            }
            else if (e.Property.Equals(HighlightFovProperty))
            {
                drawingLayer.HighlightFov = HighlightFov;
            }
            else if (e.Property.Equals(IgnoreLayerVisibilityProperty))
            {
                drawingLayer.IgnoreLayerVisibility = IgnoreLayerVisibility;
                tileSelector.IgnoreLayerVisibility = IgnoreLayerVisibility;
            }
            else if (e.Property.Equals(HideAllAnnotationsProperty))
            {
                drawingLayer.HideAllAnnotations = HideAllAnnotations;
            }
            else if (e.Property.Equals(ShowAnnotationsOnTopProperty))
            {
                drawingLayer.ShowAnnotationsOnTop = ShowAnnotationsOnTop;
            }
            else if (e.Property.Equals(ViewerRotationProperty))
            {
                // A rotation copied from a drag is already applied, so only an outside change
                // rotates the view; ViewerRotationChanged is raised either way.
                if (!this.suspendRotateAction)
                {
                    this.RotateViewer(this.ViewerRotation);
                }

                ViewerRotationChanged?.Invoke(this, EventArgs.Empty);
            }
            else if (e.Property.Equals(PluginContainerProperty))
            {
                // The drawing layer hooks the viewer services when the first plug-in container arrives.
                if (e.OldValue == null)
                {
                    this.Initialize();
                }

                this.drawingLayer.PluginContainer = PluginContainer;
            }
            else if (e.Property.Equals(MinRotationLimitProperty))
            {
                // E.g. a limit of -45° becomes -45f; null becomes a null float and removes the
                // limit.
                panAndZoomLayer.MinRotation = MinRotationLimit == null ? default(float?) : (float)MinRotationLimit.GetValue(AngleUnit.Degrees);
            }
            else if (e.Property.Equals(MaxRotationLimitProperty))
            {
                panAndZoomLayer.MaxRotation = MaxRotationLimit == null ? default(float?) : (float)MaxRotationLimit.GetValue(AngleUnit.Degrees);
            }
            else if (e.Property.Equals(LinkedWithScanRotationProperty))
            {
                drawingLayer.LinkedWithScanRotation = LinkedWithScanRotation;
            }
            else if (e.Property.Equals(CurrentInputProfilProperty))
            {
                // A new input profile rebuilds every binding that depends on it.
                ResetInputsBindings();
            }
            else if (e.Property.Equals(IsMiniViewerProperty))
            {
                drawingLayer.IsMiniViewer = IsMiniViewer;
            }
            else if (e.Property.Equals(MapsFontSizeProperty))
            {
                drawingLayer.FontSize = MapsFontSize;
            }
            else if (e.Property.Equals(MapsFontFamilyProperty))
            {
                drawingLayer.FontFamily = MapsFontFamily;
            }
            else if (e.Property.Equals(MapsBoldTextProperty))
            {
                drawingLayer.BoldText = MapsBoldText;
            }
            else if (e.Property.Equals(MapsItalicTextProperty))
            {
                drawingLayer.ItalicText = MapsItalicText;
            }
            else if (e.Property.Equals(ImageDataCacheEnabledProperty))
            {
                drawingLayer.ImageDataCacheEnabled = ImageDataCacheEnabled;
            }
            else if (e.Property.Equals(RotationAdjustmentIsAllowedProperty))
            {
                this.panAndZoomLayer.RotationAdjustmentIsAllowed = this.RotationAdjustmentIsAllowed;
            }
        }

        /// <summary>
        /// Escape leaves StampTileSet; releasing L or A while its hotkey is active restores
        /// oldTool; otherwise the release that follows an arrow press refreshes the grid mask.
        /// </summary>
        private void windowsFormsHost_KeyUp(object sender, KeyEventArgs e)
        {
            bool rulerKeyReleased = false, angleKeyReleased = false;
            switch (e.Key)
            {
                case Key.Escape:
                    if (CurrentTool == ViewerTool.StampTileSet)
                    {
                        CurrentTool = ViewerTool.MoveResize;
                    }
                    break;
                case Key.L:
                    rulerKeyReleased = true;
                    break;
                case Key.A:
                    angleKeyReleased = true;
                    break;
                default:
                    break;
            }

            // The tool is restored through the view model, whose value reaches CurrentTool by
            // binding and installs it; the flag stays set while DataContext is not a
            // ViewerControlViewModel.
            if (rulerKeyReleased && rulerHotKeyActive)
            {
                var viewerControlViewModel = this.DataContext as ViewerControlViewModel;
                if (viewerControlViewModel != null)
                {
                    viewerControlViewModel.CurrentTool = oldTool;
                    rulerHotKeyActive = false;
                }
                e.Handled = true;

            }
            else if (angleKeyReleased && angleHotKeyActive)
            {
                var viewerControlViewModel = this.DataContext as ViewerControlViewModel;
                if (viewerControlViewModel != null)
                {
                    viewerControlViewModel.CurrentTool = oldTool;
                    angleHotKeyActive = false;
                }
                e.Handled = true;

            }
            else if (directionsArrowUp)
            {
                // this is attached to arrow keys because there is a repeated keyUp during key press for the arrow keys causing stiff movement
                var viewerControlViewModel = this.DataContext as ViewerControlViewModel;
                // The grid mask is refreshed only for a current tile layer with a Grid mask;
                // otherwise directionsArrowUp stays set and the refresh is tried again on the next
                // key release.
                if (viewerControlViewModel != null && viewerControlViewModel.CurrentTileLayer != null && viewerControlViewModel.CurrentTileLayer.MaskShape == MaskShape.Grid)
                {
                    Maps.Plugins.Data.Adapters.CreateAdapter(viewerControlViewModel.CurrentTileLayer).TryRefreshGridMask();
                    directionsArrowUp = false;
                }
            }
        }

        /// <summary>
        /// Handles Alt during a drag, arrow nudges, Delete, Escape and the L and A hold-to-use
        /// hotkeys; keys that are consumed are marked handled.
        /// </summary>
        private void windowsFormsHost_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt pressed while the drawing layer is dragging is swallowed and ends the handler.
            if (drawingLayer.CurrentlyDragging)
            {
                if (e.Key == Key.System)
                {
                    if (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt)
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }
            // Arrow and number-pad keys set unit deltas: left -1 and right +1 in X, up +1 and down
            // -1 in Y; each also arms the grid-mask refresh on key release.
            double deltaX = 0, deltaY = 0;
            bool deleteObject = false, activateRulerTool = false, activateAngleTool = false; 
            bool consumeKey = false;

            switch (e.Key)
            {
                case Key.NumPad4:
                case Key.Left:
                    deltaX = -1;
                    consumeKey = true;
                    this.directionsArrowUp = true;
                    break;
                case Key.NumPad6:
                case Key.Right:
                    deltaX = 1;
                    consumeKey = true;
                    this.directionsArrowUp = true;
                    break;
                case Key.NumPad8:
                case Key.Up:
                    deltaY = 1;
                    consumeKey = true;
                    this.directionsArrowUp = true;
                    break;
                case Key.NumPad2:
                case Key.Down:
                    deltaY = -1;
                    consumeKey = true;
                    this.directionsArrowUp = true;
                    break;
                case Key.Delete:
                    deleteObject = true;
                    consumeKey = true;
                    break;
                default:
                    break;
            }

            // Escape in StampTileSet switches to MoveResize here as well as on key release.
            if (CurrentTool == ViewerTool.StampTileSet && e.Key == Key.Escape)
            {
                CurrentTool = ViewerTool.MoveResize;
                consumeKey = true;
            }

            // A and L act as hotkeys only without Ctrl, so Ctrl+A and Ctrl+L are left for other
            // handlers.
            if (!CtrlPressed)
            {
                switch (e.Key)
                {
                    case Key.A:
                        activateAngleTool = true;
                        consumeKey = true;
                        break;
                    case Key.L:
                        activateRulerTool = true;
                        consumeKey = true;
                        break;
                    default:
                        break;
                }
            }

            // Any other key while a hotkey tool is active restores the previous tool. Auto-repeat
            // of the held key keeps the tool, and the activation branches below skip an already
            // active hotkey, so oldTool is not overwritten by the temporary tool.
            if (angleHotKeyActive && !activateAngleTool)
            {
                angleHotKeyActive = false;
                var viewerControlViewModel = this.DataContext as ViewerControlViewModel;
                if (viewerControlViewModel != null)
                {
                    viewerControlViewModel.CurrentTool = oldTool;
                }
            }
            else if (rulerHotKeyActive && !activateRulerTool)
            {
                rulerHotKeyActive = false;
                var viewerControlViewModel = this.DataContext as ViewerControlViewModel;
                if (viewerControlViewModel != null)
                {
                    viewerControlViewModel.CurrentTool = oldTool;
                }
            }

            // Unconsumed keys go on to other handlers; consumed keys are marked handled even when
            // no action follows, e.g. Delete with no active layer.
            if (!consumeKey)
            {
                return;
            }
            else
            {
                e.Handled = true;
            }

            // Delete runs DeleteCommand with a null parameter only when a layer is active and a
            // command is bound.
            if (deleteObject)
            {
                if (ActiveLayer != null && DeleteCommand != null)
                {
                    DeleteCommand.Execute(null);
                    return;
                }
            }
            else if (activateRulerTool && !rulerHotKeyActive)
            {
                // The current view model tool is saved in oldTool before the ruler is switched in.
                var viewerControlViewModel = this.DataContext as ViewerControlViewModel;
                if (viewerControlViewModel != null)
                {
                    this.oldTool = viewerControlViewModel.CurrentTool;
                    viewerControlViewModel.CurrentTool = ViewerTool.Ruler;
                    rulerHotKeyActive = true;
                    return;
                }
            }
            else if (activateAngleTool && !angleHotKeyActive)
            {
                var viewerControlViewModel = this.DataContext as ViewerControlViewModel;
                if (viewerControlViewModel != null)
                {
                    this.oldTool = viewerControlViewModel.CurrentTool;
                    viewerControlViewModel.CurrentTool = ViewerTool.AngleMeasurement;
                    angleHotKeyActive = true;
                    return;
                }
            }
            else if (!Maps.Common.Types.Decimal.DoubleEqualsWithPrecision(deltaX, 0) || !Maps.Common.Types.Decimal.DoubleEqualsWithPrecision(deltaY, 0))
            {
                // Arrow keys move the active layer only if it is a TileLayer, visible, not fully
                // transparent, has no acquired tiles, can move or resize, and is unlocked both in
                // the pyramid provider and in a registered lock service.
                var layer = ActiveLayer as TileLayer;
                
                if (layer != null && ActiveLayer.Visible && ActiveLayer.Opacity > 0 && !layer.HasAcquiredTiles)
                {
                    if(layer.CanResize || layer.CanMove)
                    {
                        if (!ImagePyramidProvider.IsLocked(ActiveLayer.Guid) && layerLockService != null && !layerLockService[ActiveLayer.Guid].IsLocked)
                        {
                            // Shift alone gives a step of 1 / scale, any other combination 10 /
                            // scale; at scale 20000 that is 0.00005 or 0.0005 per press.
                            double viewerScale = ViewportTransform.GetCurrentScale();
                            double key_delta;
                            if (ModifierKeys.Shift != e.KeyboardDevice.Modifiers)
                            {
                                key_delta = 10 / viewerScale;
                            }
                            else
                            {
                                key_delta = 1 / viewerScale;
                            }
                            var deltaV = new System.Windows.Point(deltaX * key_delta, deltaY * key_delta);

                            // Rotates the step by ViewerRotation plus StageR minus the layer's
                            // origin R, all in degrees; with 30 + 0 − 0 a step of (1, 0) becomes
                            // about (0.866, 0.5).
                            Matrix matrix = System.Windows.Media.Matrix.Identity;
                            matrix.Rotate(ViewerRotation.GetValue(AngleUnit.Degrees) + ViewportTransform.StageR.GetValue(AngleUnit.Degrees) - layer.Origin.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees));

                            deltaV = matrix.Transform(deltaV);

                            // The changed position is assigned back to layer.Origin and the
                            // drawing layer is repainted.
                            Rendario.Applications.SAL.Position p = layer.Origin;
                            p.X += new Rendario.Common.Quantities.Length(deltaV.X);
                            p.Y += new Rendario.Common.Quantities.Length(deltaV.Y);
                            layer.Origin = p;
                            drawingLayer.Invalidate();
                        }
                    }
                }
            }
        }
        #endregion

        #region Image data access, for saving

        /// <summary>
        /// Renders the live drawing layer to a bitmap of the host's size in pixels, on a black
        /// background.
        /// </summary>
        public Bitmap TakeScreenshot()
        {
            int width  = (int)Math.Round(windowsFormsHost.ActualWidth);
            int height = (int)Math.Round(windowsFormsHost.ActualHeight);

            // A new GDI+ bitmap reports the resolution used to turn device-independent units into
            // pixels; a host of 800×600 units at 120 dpi becomes 1000×750 pixels.
            var tempbmp = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
            width = (int)(width * tempbmp.HorizontalResolution / 96);
            height = (int)(height * tempbmp.VerticalResolution / 96);
            tempbmp.Dispose();
            tempbmp = null;
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);

            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.Black);
                var rect = new System.Drawing.Rectangle(0, 0, width, height);
                drawingLayer.DrawNoDispose(null, graphics, rect, rect);
            }

            return bitmap;
        }        

        /// <summary>
        /// Must run on the UI thread, since it reads dependency properties.
        /// </summary>
        public ControlPropertiesForGetSelection GetPropertiesForGetSelection()
        {
            return new ControlPropertiesForGetSelection
            {
                PluginContainer    = this.PluginContainer,
                Data               = this.Data,
                ProjectData        = this.ProjectData,
                ImagePyramidProvider = this.ImagePyramidProvider
            };
        }

        /// <summary>
        /// For background threads: props must have been captured earlier with
        /// GetPropertiesForGetSelection so no dependency property is read here.
        /// </summary>
        public Bitmap GetSelectionFromBackgroundThread(AreaSelectionEventArgs area, System.Drawing.Size targetSize, bool hideScaleBar, ControlPropertiesForGetSelection props)
        {
            return this.GetSelection_Internal(area.Location, 
                area.Size, 
                area.ViewerRotation,
                targetSize, 
                hideScaleBar, 
                props);
        }

        public Bitmap GetSelection(Maps.UI.ViewModels.AreaSelectionEventArgs area, System.Drawing.Size targetSize, bool hideScaleBar)
        {
            return this.GetSelection_Internal(area.Location,
                area.Size,
                area.ViewerRotation,
                targetSize,
                hideScaleBar,
                null);
        }

        /// <summary>
        /// All three public overloads end in GetSelection_Internal; the two GetSelection overloads
        /// pass null props, so they read the properties on the calling thread.
        /// </summary>
        public Bitmap GetSelection(PointD stageLocation, SizeLength size, Angle viewerRotation, System.Drawing.Size targetSize, bool hideScaleBar)
        {
            return this.GetSelection_Internal(stageLocation,
                size,
                viewerRotation,
                targetSize,
                hideScaleBar,
                null);
        }

        /// <summary>
        /// Wraps the renderer and returns null after logging when rendering throws.
        /// </summary>
        private Bitmap GetSelection_Internal(
            PointD stageLocation, 
            SizeLength size, 
            Angle viewerRotation, 
            System.Drawing.Size targetSize, 
            bool hideScaleBar, 
            ControlPropertiesForGetSelection props = null)
        {
            Bitmap bitmap = null;

            try
            {
                bitmap = this.GetSelection_Internal(
                    targetSize,
                    stageLocation,
                    size,
                    viewerRotation,
                    hideScaleBar, 
                    props
                    );
            }
            catch (Exception e)
            {
                Maps.Plugins.Services.Log.Error("Exception thrown when saving selection", e);
            }

            return bitmap;
        }

        /// <summary>
        /// Renders a FOV at a given pixel size; the pixel counts are the FOV size over the pixel
        /// size, cut to whole numbers, so 1 mm × 0.5 mm at 1 µm gives 1000×500. The scale bar is
        /// hidden, and null is returned after logging on failure.
        /// </summary>
        public System.Drawing.Bitmap GetImageFromFov(FovRectangle fov, Length pixelSize)
        {
            System.Drawing.Bitmap bitmap = null;

            try
            {
                int width =  (int)(fov.Width.ToBaseType() / pixelSize);
                int height = (int)(fov.Height.ToBaseType() / pixelSize);

                System.Drawing.Size targetSize = new System.Drawing.Size(width, height);
                var stageLocation = new Rendario.Types.PointD(fov.X.Meters, fov.Y.Meters);
                var size = new Rendario.Types.SizeLength(fov.Width.ToRendarioType(), fov.Height.ToRendarioType());

                bitmap = this.GetSelection_Internal(targetSize, stageLocation, size, fov.RotationAngle.ToRendarioType(), true, null);
                
            }
            catch (Exception e)
            {
                Maps.Plugins.Services.Log.Error("Exception thrown when creating image from fov", e);
            }

            return bitmap;
        }


        /// <summary>
        /// Draws the stage area into a new bitmap of targetSize through a fresh DrawingLayer on its
        /// own viewport; the live view, its zoom and its drawing layer stay untouched.
        /// </summary>
        private Bitmap GetSelection_Internal(
            System.Drawing.Size targetSize,
            PointD stageLocationMeters,
            SizeLength size,
            Angle viewerRotation,
            bool hideScaleBar = true,
            ControlPropertiesForGetSelection props = null)
        {
            if (props == null)                
            {                 
                props = this.GetPropertiesForGetSelection(); 
            }
            
            var bitmap = new Bitmap(targetSize.Width, targetSize.Height, PixelFormat.Format32bppArgb);
            
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // The viewport maps the requested stage area, rotation and the current StageR onto
                // the whole target bitmap.
                ViewportTransform viewport = ViewportTransform.CreateFromStageArea(   
                    stageLocationMeters,
                    size,
                    viewerRotation,
                    ViewportTransform.StageR,
                    targetSize);

                // The bitmap's DPI is set from the stage distance the image covers, so its printed
                // size matches that distance.
                PointF dpi = ConvertViewToStageDpi(targetSize, viewport);
                bitmap.SetResolution(dpi.X, dpi.Y);
                graphics.Clear(System.Drawing.Color.Black);

                // The throwaway layer draws offline without the stage and is disposed after one
                // draw; its annotation settings are copied from the live drawing layer.
                using (var drawingLayer = new DrawingLayer(this.windowsFormsHost.Dispatcher, this.ServiceContainer, viewport, viewport))
                {
                    //Make sure the new instance receives all our live dependency properties
                    drawingLayer.Initialize(props.PluginContainer);
                    
                    drawingLayer.HideScaleBar           = hideScaleBar;
                    drawingLayer.HideStage              = true;
                    drawingLayer.OfflineDrawing         = true;
                    drawingLayer.HideAllAnnotations     = this.drawingLayer.HideAllAnnotations;
                    drawingLayer.ShowLayerAnnotations   = this.drawingLayer.ShowLayerAnnotations;
                    drawingLayer.ShowAnnotationsOnTop   = this.drawingLayer.ShowAnnotationsOnTop;
                    // Data, project and pyramid provider come from props, so a background caller
                    // uses the values captured on the UI thread.
                    drawingLayer.Data                   = props.Data;
                    drawingLayer.ProjectData            = props.ProjectData;
                    drawingLayer.ImagePyramidProvider   = props.ImagePyramidProvider;

                    //Draw the viewer contents
                    var clientRect = new System.Drawing.Rectangle(0, 0, targetSize.Width, targetSize.Height);
                    // The whole target bitmap is the client rectangle for both the clip and the
                    // drawing area.
                    drawingLayer.WholeClientRect        = clientRect;                        
                    drawingLayer.DrawNoDispose(null, graphics, clientRect, clientRect);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Pixels per inch along each axis: the view size in stage millimeters is multiplied by
        /// 0.0393701 to give inches. 1000 pixels across 25.4 mm give about 1.0 inch and about 1000
        /// dpi; the X and Y values are computed separately.
        /// </summary>
        public static System.Drawing.PointF ConvertViewToStageDpi(System.Drawing.Size viewSize, ViewportTransform transform)
        {
            SizeLength distanceX = transform.ViewToStage(viewSize);
            
            //Calculate x dpi
            double stageWidthMils = distanceX.Width.GetValue(LinearUnit.Millimeters) * 0.0393701d; //Convert to inches
            double dpiX           = viewSize.Width / stageWidthMils;
            
            //Calculate y dpi
            double stageHeightMils = distanceX.Height.GetValue(LinearUnit.Millimeters) * 0.0393701d; //Convert to inches
            double dpiY            = viewSize.Height / stageHeightMils;

            return new System.Drawing.PointF((float)dpiX, (float)dpiY);
        }


        public AreaSelectionEnumerator EnumerateSelection(AreaSelectionEventArgs area, string filename, System.Drawing.Size targetSize, System.Drawing.Size tileSize, bool hideScaleBar)
        {
            // The target size is scaled by a new bitmap's resolution over the system DPI; 96 over
            // 96 leaves it as it is, 144 over 96 makes it 1.5 times larger.
            using (var tempbmp = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
            {
                var systemDpi = DpiReader.GetSystemDpi();
                targetSize.Width = (int)(targetSize.Width * tempbmp.HorizontalResolution / systemDpi.X);
                targetSize.Height = (int)(targetSize.Height * tempbmp.VerticalResolution / systemDpi.Y);
            }
            // The enumerator receives the current data, StageR and the live drawing layer, and the
            // scale-bar flag is set on it after construction.
            return new AreaSelectionEnumerator(this.windowsFormsHost.Dispatcher,
                this.ServiceContainer,
                PluginContainer,
                Data,
                ProjectData,
                ImagePyramidProvider,
                area,
                ViewportTransform.StageR,
                drawingLayer,
                targetSize,
                tileSize)
                {
                    HideScaleBar = hideScaleBar
                };
        }
        #endregion

        #region IViewer Members
        /// <summary>
        /// Explicit IViewer implementation that returns the dependency property value.
        /// </summary>
        FovRectangle Rendario.Applications.Perseus.Views.Interfaces.IViewer.ActualFieldOfView 
        { 
            get { return ActualFieldOfView; } 
        }

        /// <summary>
        /// CenterAndZoomOn fits the FOV into the view; CenterOn keeps the current zoom. Both are
        /// off-thread safe, since CenterInView marshals to the dispatcher.
        /// </summary>
        public void CenterAndZoomOn(FovRectangle fovRect, bool animate = false)
        {
            CenterInView(fovRect, zoom: true, animate: animate);
        }

        public void CenterOn(FovRectangle fovRect, bool animate = false)
        {
            CenterInViewNoZoom(fovRect, animate: animate);
        }

        /// <summary>
        /// Converts a stage position to view pixels through the shared ViewportTransform.
        /// </summary>
        public ViewerPosition GetViewerPos(Position stagePosition)
        {
            var point = ViewportTransform.StageToView(stagePosition.ToSal());
            return new ViewerPosition(point.X, point.Y);
        }

        /// <summary>
        /// Uses the X and Y of the layer's visible bounds as the layer point to convert.
        /// </summary>
        public ViewerPosition GetViewerPos(IVisibleLayer visibleLayer)
        {
            var rect = visibleLayer.GetVisibleBounds();
            var pointMeters = new PointLength(rect.X.ToRendarioType(), rect.Y.ToRendarioType());
            var point = ViewportTransform.LayerToView(visibleLayer, pointMeters);

            return new ViewerPosition(point.X, point.Y);
        }

        public ViewerPosition GetViewerPos(IVisibleLayer visibleLayer, Length x, Length y)
        {
            var pointMeters = new PointLength(x.ToRendarioType(), y.ToRendarioType());
            var point = ViewportTransform.LayerToView(visibleLayer, pointMeters);

            return new ViewerPosition(point.X, point.Y);
        }

        /// <summary>
        /// Converts a view point into layer meters and copies Z, R, AT and BT from the layer's
        /// stage position; a null axis stays null.
        /// </summary>
        public Position GetLayerPosFromViewer(IVisibleLayer visibleLayer, ViewerPosition viewerPos)
        {
            var pointMeter = ViewportTransform.ViewToLayer(visibleLayer, new System.Drawing.PointF((float)viewerPos.X, (float)viewerPos.Y));
            Length? x = pointMeter.X.ToBaseType();
            Length? y = pointMeter.Y.ToBaseType();
            Length? z = visibleLayer.StagePosition.Z == null ? default(Length?) : visibleLayer.StagePosition.Z.ToBaseType();
            Rendario.Applications.Perseus.Base.Types.Angle? r = visibleLayer.StagePosition.R == null ? default(Rendario.Applications.Perseus.Base.Types.Angle?) : visibleLayer.StagePosition.R.ToBaseType();
            Rendario.Applications.Perseus.Base.Types.Angle? yaw = visibleLayer.StagePosition.AT == null ? default(Rendario.Applications.Perseus.Base.Types.Angle?) : visibleLayer.StagePosition.AT.ToBaseType();
            Rendario.Applications.Perseus.Base.Types.Angle? pitch = visibleLayer.StagePosition.BT == null ? default(Rendario.Applications.Perseus.Base.Types.Angle?) : visibleLayer.StagePosition.BT.ToBaseType();

            return new Position(x, y, z, r, yaw, pitch);
        }

        /// <summary>
        /// Flattens groups recursively: a group's children come first, then the group itself if it
        /// is also visible, so [G(A, B), C] gives A, B, G, C.
        /// </summary>
        private IList<IVisibleLayer> GetAllVisibleLayers(IList<ILayer> layers)
        {
            List<IVisibleLayer> list = new List<IVisibleLayer>();
            foreach (var l in layers)
            {
                if (l is ILayerGroup)
                {
                    list.AddRange(GetAllVisibleLayers((l as ILayerGroup).Layers));
                }
                if (l is IVisibleLayer)
                {
                    list.Add(l as IVisibleLayer);
                }
            }

            return list;
        }

        /// <summary>
        /// Hit-tests every visible layer in Data at the pick point and records, for each layer hit,
        /// its normalized position and the hit tiles with their row, column and position inside the
        /// tile.
        /// </summary>
        public ViewerPickResults Pick(ViewerPosition pickPos)
        {
            var pickResults = new ViewerPickResults();
            var flattenedList = GetAllVisibleLayers(Data); // just using Data for now since everything we want is there in this iteration.
            var point = new System.Windows.Point(pickPos.X, pickPos.Y);

            foreach (IVisibleLayer visLayer in flattenedList.Reverse().ToList())
            { //reverse the list to get the layers in the right order.
                
                HitTestResults hitResults = DragHandler.HitTestLayer(visLayer, point, ViewportTransform);

                if (hitResults.InsideLayer)
                {
                    var clayer = visLayer.CreateAdapter();
                    ViewerPickLayer viewerPickLayer = new ViewerPickLayer(clayer, hitResults.NormalizedXPosInLayer, hitResults.NormalizedYPosInLayer);
                    foreach (var hitTile in hitResults.HitTiles)
                    {
                        ViewerPickTile viewerPickTile = new ViewerPickTile(hitTile.Row, hitTile.Column, hitTile.NormalizedXPosInTile, hitTile.NormalizedYPosInTile);
                        viewerPickLayer.Tiles.Add(viewerPickTile);
                    }
                    pickResults.Layers.Add(viewerPickLayer);
                }
            }
            
            return pickResults;
        }

        /// <summary>
        /// Both tests compare the FOV against the display client's DisplayRectangle; one needs the
        /// whole FOV inside it, the other any overlap.
        /// </summary>
        public bool ContainsFully(FovRectangle fovRect)
        {
            return drawingLayer.ViewFullyContains(fovRect, displayClientControl.DisplayRectangle);
        }

        public bool ContainsPartly(FovRectangle fovRect)
        {
            return drawingLayer.ViewContains(fovRect, displayClientControl.DisplayRectangle);
        }

        public FovState GetFovState()
        {
            return drawingLayer.FovState;
        }

        /// <summary>
        /// Goes through the LayerSelectionEnabled setter, so the input bindings are rebuilt.
        /// </summary>
        public void SetLayerSelectionState(bool state)
        {
            LayerSelectionEnabled = state;
        }

        public void SetFovState(FovState state)
        {
            drawingLayer.FovState = state;
        }

        /// <summary>
        /// The parameter BackgroundSubLevel1Color hides the field of the same name; only the
        /// parameter is used here.
        /// </summary>
        public void SetFovLabel(string label, Nullable<System.Drawing.Color> labelColor, Nullable<System.Drawing.Color> BackgroundSubLevel1Color)
        {
            this.drawingLayer.FovDescriptor = new FovDescriptor(label, labelColor, BackgroundSubLevel1Color);
        }

        /// <summary>
        /// The default FovDescriptor removes the label.
        /// </summary>
        public void ClearFovLabel()
        {
            this.drawingLayer.FovDescriptor = default(FovDescriptor);
        }

        /// <summary>
        /// Update the Custom Polygon on current Mouse Location for StampTiles, Draw Move On Hover, and Pick Stage Point tools.
        /// </summary>
        /// <param name="graphic">
        /// The set of coordinate points for the seleted StagePoint in the Stage Point list
        /// </param>
        public void UpdatePolygonPointsOnCurrentLocation(StagePointGraphic graphic)
        {
            // The graphic is stored so later mouse moves keep drawing it, and it is drawn at once
            // at the last known cursor.
            latestStagePointGraphic = graphic;
            this.drawingLayer.UpdateCustomMousePolygon(this.latestMouseLocation, graphic);
        }
        #endregion

        /// <summary>
        /// Raised from drawingLayer_AreaSelected after AreaSelection is set and before the tool
        /// action runs.
        /// </summary>
        public event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;
        /// <summary>
        /// Goes straight to the pan-and-zoom layer and does not update ViewerRotation.
        /// </summary>
        public void RotateViewerAt(double angle, System.Windows.Point location)
        {
            this.panAndZoomLayer.Rotate(angle, location);
        }

        Rendario.Applications.Perseus.Base.Types.Angle IViewer.ViewerRotation
        {
            get
            {
                Angle rotation = null;
                // Dispatcher.Invoke blocks until the UI thread has read the value, so the getter
                // can be used from any thread.
                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    rotation = this.ViewerRotation;
                }));

                return rotation.ToBaseType();
            }
        }

        /// <summary>
        /// A plain delegate property, not an event; OnPropertyChanged calls it after every
        /// ViewerRotation change.
        /// </summary>
        public EventHandler ViewerRotationChanged { get; set; }

        /// <summary>
        /// While suspended the drawing layer is not redrawn; ResumeDrawing invalidates it to draw
        /// what changed meanwhile.
        /// </summary>
        public void SuspendDrawing()
        {
            loggingService.LogTrace("Viewer - drawing suspended", Originator.UIOther);
            drawingLayer.SuspendDrawing = true;
        }

        public void ResumeDrawing()
        {
            loggingService.LogTrace("Viewer - drawing resumed", Originator.UIOther);
            drawingLayer.SuspendDrawing = false;
            drawingLayer.Invalidate();
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs for both the Dispose and the dispatcher-shutdown paths; the mouse handlers and
        /// layers come off the display client before it is disposed, then each layer is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (displayClientControl != null)
            {
                displayClientControl.MouseDoubleClick -= displayClientControl_MouseDoubleClick;
                displayClientControl.MouseClick -= displayClientControl_MouseClick;
                displayClientControl.MouseMove -= displayClientControl_MouseMove;

                // hitLayer and tileSelector may not be on the client at this point, so RemoveLayer
                // checks first.
                RemoveLayer(zoomLayer);
                RemoveLayer(panAndZoomLayer);
                RemoveLayer(tileSelector);
                RemoveLayer(hitLayer);
                RemoveLayer(selectionLayer);
                RemoveLayer(draggingAlignLayer);
                RemoveLayer(drawingLayer);


                displayClientControl.Dispose();
                displayClientControl = null;
            }

            // The layers are disposed after the client, each only if it was created.
            if (zoomLayer != null)
                zoomLayer.Dispose();

            if (draggingAlignLayer != null)
                draggingAlignLayer.Dispose();

            if (drawingLayer != null)
                drawingLayer.Dispose();

            if (hitLayer != null)
                hitLayer.Dispose();

            if (panAndZoomLayer != null)
                panAndZoomLayer.Dispose();

            if (selectionLayer != null)
                selectionLayer.Dispose();

            if (tileSelector != null)
                tileSelector.Dispose();

            // Also covers a control that is disposed without being unloaded.
            MouseHookSingleton.MouseHook.MouseWheel -= mouseHook_MouseWheel;
        }

        /// <summary>
        /// Removes the layer only if the client still contains it.
        /// </summary>
        private void RemoveLayer(Rendario.Imaging.DisplayClient.Layer layer)
        {
            if (displayClientControl != null && displayClientControl.Contains(layer))
            {
                displayClientControl.Remove(layer);
            }
        }

        #region methods
        /// <summary>
        /// Convert a Color-struct (System.Drawing or System.Windows.Media) to another
        /// </summary>
        /// <param name="color">the color which should be converted</param>
        /// <returns>the converted color</returns>
        private static System.Windows.Media.Color ColorFromWinFormsColor(System.Drawing.Color color)
        {
            // Copies the four ARGB channels one to one; the reverse conversion below does the
            // same.
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private static System.Drawing.Color ColorToWinFormsColor(System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Centres the view on the bounds' centre and, with zoom, fits them into the view; calls
        /// from other threads are re-posted to the dispatcher.
        /// </summary>
        private void CenterInView(FovRectangle bounds, bool zoom, bool animate)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(() => { this.CenterInView(bounds, zoom, animate); }));
                return;
            }

            // Layout is brought up to date before the client size is read, and a client 10 pixels
            // or smaller in either direction is skipped.
            UpdateLayout();
            // necessary, because there seem to be some delay, which damages the calculations
            if (displayClientControl.Width > 10 && displayClientControl.Height > 10)
            {
                // oldZoom becomes the target scale; without zoom it stays at the current scale.
                var oldZoom = panAndZoomLayer.GetScale();
                if (zoom)
                {
                    // The fit factor is the smaller ratio of view size to bounds size after
                    // rotating the bounds into the current stage frame. A view 2 × 1.5 mm over
                    // bounds 1 × 1 mm gives 2 and 1.5, so the new scale is 1.5 × the current one.
                    FovRectangle rotatedBounds = FovRectangle.FromPointMeters(this.ViewportTransform.RotateToCurrentStage(bounds));
                    SizeLength viewSize = this.ViewportTransform.ViewToStage(new System.Drawing.Size(displayClientControl.Width, displayClientControl.Height), this.ViewportTransform.ImageTransform);
                    var zoomW = viewSize.Width / rotatedBounds.Width.ToRendarioType();
                    var zoomH = viewSize.Height / rotatedBounds.Height.ToRendarioType();
                    if (zoomH < zoomW)
                    {
                        zoomW = zoomH;
                    }
                    oldZoom = zoomW * panAndZoomLayer.GetScale();
                }

                var animated = false;

                // Animation needs a CurrentFieldOfView, animate and AnimationEnabled, and both
                // centres must be numbers; in every other case the view jumps.
                if (CurrentFieldOfView != null && animate && AnimationEnabled)
                {
                    // necessary because of async! when the viewer reduces the size of cross, then the CenterInView(...)-method call
                    // this method. But when this method gets called, the viewer has not resized the control yet.
                    // So you have to calculate the view-location/-size with the bounds parameter.
                    var viewLoc = (PointLength)(ViewportTransform.ViewToStage(new System.Windows.Point(displayClientControl.Width / 2, displayClientControl.Height / 2)));
                    var stageLoc = bounds.GetCenterAsPointLength();

                    if (!double.IsNaN(viewLoc.X.RawValue) && !double.IsNaN(stageLoc.X.RawValue))
                    {
                        panAndZoomLayer.FlyoverPositionAndScale(viewLoc, stageLoc, panAndZoomLayer.GetScale(), oldZoom);
                        animated = true;
                    }
                }

                if (!animated)
                {
                    // The scale is set before the offset because StageToView depends on it. The
                    // bounds' centre is then placed at the client centre: width 800, centre 500
                    // and origin 100 in view pixels give x = 400 − 400 = 0.
                    panAndZoomLayer.SetPositionAndScale(scale: oldZoom);
                    var center = ViewportTransform.StageToView(bounds.GetCenterAsPointLength());
                    var origin = ViewportTransform.StageToView(new System.Windows.Point(0, 0));
                    panAndZoomLayer.SetPositionAndScale(x: displayClientControl.Width / 2 - (center.X - origin.X), y: displayClientControl.Height / 2 - (center.Y - origin.Y));
                }
            }
        }

        private void CenterInViewNoZoom(FovRectangle bounds, bool animate = false)
        {
            CenterInView(bounds, zoom: false, animate: animate);
        }

        /// <summary>
        /// A null angle is ignored.
        /// </summary>
        public void RotateViewer(Angle angle)
        {
            if (angle != null)
            {
                RotateViewer((float)angle.GetValue(AngleUnit.Degrees));
            }
        }

        /// <summary>
        /// Calls from other threads are re-posted to the dispatcher. The FOV is captured before
        /// rotating and the view is re-centred on it afterwards at the same zoom.
        /// </summary>
        public void RotateViewer(float angle)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(() => { this.RotateViewer(angle); }));
                return;
            }

            var oldFov = ActualFieldOfView;
            panAndZoomLayer.RotateTo(angle);
            if (!FovRectangle.IsNullOrEmpty(oldFov))
            {
                CenterInViewNoZoom(oldFov);
            }
        }

        /// <summary>
        /// Changes are handled in OnPropertyChanged, which calls Initialize when the value goes
        /// from null to set.
        /// </summary>
        public IPluginContainer PluginContainer
        {
            get { return (IPluginContainer)GetValue(PluginContainerProperty); }
            set { SetValue(PluginContainerProperty, value); }
        }

        #endregion

        #region control-bindings
        /// <summary>
        /// Both read the keyboard state at call time, not the state when the event was raised.
        /// </summary>
        private bool CtrlPressed
        {
            get
            {
                return Keyboard.IsKeyDown(Key.LeftCtrl)
                    || Keyboard.IsKeyDown(Key.RightCtrl);
            }
        }

        private bool ShiftPressed
        {
            get
            {
                return Keyboard.IsKeyDown(Key.LeftShift)
                    || Keyboard.IsKeyDown(Key.RightShift);
            }
        }

        /// <summary>
        /// ResetControlBindings runs before the field changes because it unbinds according to the
        /// current value; SetControlBindings then binds by the new one.
        /// </summary>
        public bool MoveResizeEnabled
        {
            get { return moveResizeEnabled; }
            set
            {
                if (moveResizeEnabled != value)
                {
                    if (!DesignerProperties.GetIsInDesignMode(this))
                    {
                        ResetControlBindings();
                    }

                    moveResizeEnabled = value;

                    if (!DesignerProperties.GetIsInDesignMode(this))
                    {
                        SetControlBindings();
                    }
                }
            }
        }

        /// <summary>
        /// The layer selector gets the new value between the unbinding and the rebinding.
        /// </summary>
        public bool LayerSelectionEnabled
        {
            get { return layerSelectionEnabled; }
            set
            {
                if (layerSelectionEnabled != value)
                {
                    if (!DesignerProperties.GetIsInDesignMode(this))
                    {
                        ResetControlBindings();
                    }

                    layerSelectionEnabled = value;
                    if (selectionLayer != null)
                    {
                        selectionLayer.LayerSelectionEnabled = value;
                    }

                    if (!DesignerProperties.GetIsInDesignMode(this))
                    {
                        SetControlBindings();
                    }
                }
            }
        }

        /// <summary>
        /// Switches tile selection between the double-click binding and the click bindings; the
        /// unbinding has to see the old value to remove the right set.
        /// </summary>
        public bool TileSelectionDoubleClick
        {
            get { return tileSelectionDoubleClick; }
            set
            {
                if (tileSelectionDoubleClick != value)
                {
                    if (!DesignerProperties.GetIsInDesignMode(this))
                    {
                        ResetControlBindings();
                    }

                    tileSelectionDoubleClick = value;

                    if (!DesignerProperties.GetIsInDesignMode(this))
                    {
                        SetControlBindings();
                    }
                }
            }
        }

        /// <summary>
        /// Changing the flag rebuilds all bindings in the same reset-then-set order.
        /// </summary>
        public bool TilesCreationEnabled
        {
            get { return tilesCreationEnabled; }
            set
            {
                if (tilesCreationEnabled != value)
                {
                    if (!DesignerProperties.GetIsInDesignMode(this))
                    {
                        ResetControlBindings();
                    }

                    tilesCreationEnabled = value;

                    if (!DesignerProperties.GetIsInDesignMode(this))
                    {
                        SetControlBindings();
                    }
                }
            }
        }

        /// <summary>
        /// The previous tool's functions are unbound while lastInstalledTool still names it, then
        /// the new tool's cursor and bindings are applied.
        /// </summary>
        private void InstallTool(ViewerTool tool)
        {
            ResetControlBindings();
            // An unfinished angle measurement is dropped whenever another tool is installed.
            if (tool != ViewerTool.AngleMeasurement)
            {
                this.drawingLayer.ClearAngleMeasurementIfIncomplete();
            }

            // Only the cursor depends on the tool here; the matching mouse function is bound in
            // SetControlBindings.
            switch (tool)
            {
                case ViewerTool.Ruler:
                    displayClientControl.Cursor = System.Windows.Forms.Cursors.Cross;
                    break;
                case ViewerTool.AddTileSet:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetCreateTileCursor(null);
                    break;
                case ViewerTool.StampTileSet:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetStampTilesCursor(null);
                    break;
                case ViewerTool.AddAoi:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetCreateAoiCursor(null);
                    break;
                case ViewerTool.ZoomToSelection:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetZoomCursor(null);
                    break;
                case ViewerTool.StitchSelection:
                    displayClientControl.Cursor = System.Windows.Forms.Cursors.Cross;
                    break;
                case ViewerTool.SaveImage:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetImageCursor(null);
                    break;
                case ViewerTool.GetImage:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetImageCursor(null);
                    break;
                case ViewerTool.GetStageRegion:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetImageCursor(null);
                    break;
                case ViewerTool.FreeHandAreaSelect:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetCreateTileCursor(null);
                    break;
                case ViewerTool.FreeHandSelect:
                    displayClientControl.Cursor = System.Windows.Forms.Cursors.Cross;
                    break;
                case ViewerTool.LineSelect:
                case ViewerTool.Line:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetCreateAoiCursor(null);
                    break;
                case ViewerTool.AddCircularTileSet:
                    displayClientControl.Cursor = InputOutputLayerExtensions.GetCreateTileCursor(null);
                    break;
                case ViewerTool.SelectPoint:
                    displayClientControl.Cursor = System.Windows.Forms.Cursors.Cross;
                    break;
                case ViewerTool.AngleMeasurement:
                    displayClientControl.Cursor = System.Windows.Forms.Cursors.Cross;
                    break;
                case ViewerTool.MoveResize:
                default:
                    displayClientControl.Cursor = System.Windows.Forms.Cursors.Default;
                    break;
            }

            this.lastInstalledTool = tool;
            SetControlBindings();
        }

        /// <summary>
        /// Mirror of SetControlBindings: every function bound there is unbound here. A new
        /// ViewerTool needs a case in both switches, or both throw NotSupportedException.
        /// </summary>
        private void ResetControlBindings()
        {
            // Clears the WPF input bindings the pan-and-zoom layer added from the profile.
            InputBindings.Clear();

            if (hitLayer != null)
            {
                displayClientControl.Remove(hitLayer);
            }

            // Which tile-selector functions come off depends on the current
            // TileSelectionDoubleClick, matching what SetControlBindings bound.
            if (TileSelectionDoubleClick)
            {
                if (tileSelector != null)
                {
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectMouseFunctions.TileSelectByDoubleClick);

                    if (displayClientControl.Contains(tileSelector))
                    {
                        displayClientControl.Remove(tileSelector);
                    }
                }
            }
            else
            {
                if (tileSelector != null)
                {
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectMouseFunctions.Multi);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectMouseFunctions.Single);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectMouseFunctions.TileSelectByLeftClick);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectMouseFunctions.AddTileToSelectLeftEdgeByRightClick);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectMouseFunctions.AddTileToSelectRightEdgeByRightClick);
                    displayClientControl.UnbindMouse(tileSelector, (int)TileSelectMouseFunctions.TileSelectByRightClick);

                    if (displayClientControl.Contains(tileSelector))
                    {
                        displayClientControl.Remove(tileSelector);
                    }
                }
            }

            // The tool functions come off the drawing layer according to lastInstalledTool; the
            // MoveResize functions are unbound only when MoveResizeEnabled, as they were bound.
            switch (lastInstalledTool)
            {
                case ViewerTool.MoveResize:
                case ViewerTool.None:
                    if (MoveResizeEnabled)
                    {
                        displayClientControl.UnbindMouse(drawingLayer, (int)ObjectHandlingMouseFunctions.MoveResize_SelectRegion);
                        displayClientControl.UnbindMouse(drawingLayer, (int)ObjectHandlingMouseFunctions.MoveResize);
                        displayClientControl.UnbindMouse(drawingLayer, (int)ObjectHandlingMouseFunctions.SelectRegion);
                    }
                    break;
                case ViewerTool.Ruler:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.Ruler);
                    break;
                case ViewerTool.AngleMeasurement:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AngleMeasurement);
                    break;
                case ViewerTool.AddTileSet:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AddTileSet);
                    break;
                case ViewerTool.StampTileSet:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AddStampTileSet);
                    break;
                case ViewerTool.AddAoi:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AddAOI);
                    break;
                case ViewerTool.LineSelect:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.LineSelect);
                    break;
                case ViewerTool.Line:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.Line);
                    break;
                case ViewerTool.ZoomToSelection:
                case ViewerTool.SaveImage:
                case ViewerTool.StitchSelection:
                case ViewerTool.GetImage:
                case ViewerTool.GetStageRegion:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AreaSelect);
                    break;
                case ViewerTool.FreeHandAreaSelect:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.FreeHandSelect);
                    break;
                case ViewerTool.FreeHandSelect:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.FreeHandSelectPath);
                    break;
                case ViewerTool.AddCircularTileSet:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AddCircularTileSet);
                    break;
                case ViewerTool.SelectPoint:
                    displayClientControl.UnbindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.SelectPoint);
                    break;
                // The alignment tool uses the alignment layer instead of drawing-layer mouse
                // functions.
                case ViewerTool.AlignWorkflowLayer:
                    draggingAlignLayer.Deactivate();
                    break;
                default:
                    throw new NotSupportedException("Given ViewerTool not supported: " + lastInstalledTool.ToString());
            }

            // The pan-and-zoom inputs are unbound every time and rebound at the end of
            // SetControlBindings.
            if (panAndZoomLayer != null)
            {
                panAndZoomLayer.UnbindInputs();
            }

            // The selector's key list is cleared and its functions 0 and 1 unbound, matching the
            // Single and Multi bindings made in SetControlBindings.
            if (selectionLayer != null)
            {
                selectionLayer.InputViewerKeys.Clear();
                displayClientControl.UnbindMouse(selectionLayer, 0);
                displayClientControl.UnbindMouse(selectionLayer, 1);

                if (displayClientControl.Contains(selectionLayer))
                {
                    displayClientControl.Remove(selectionLayer);
                }
            }
        }

        /// <summary>
        /// Binds the hit-test layer, lastInstalledTool's mouse functions, tile and layer selection
        /// from the input profile and the pan-and-zoom inputs, in that order.
        /// </summary>
        private void SetControlBindings()
        {
            // The hit-test layer comes back on every rebinding because ResetControlBindings
            // removes it.
            if (hitLayer != null)
            {
                displayClientControl.Add(hitLayer);
            }

            switch (lastInstalledTool)
            {
                case ViewerTool.MoveResize:
                case ViewerTool.None:
                    // The MoveResize functions need MoveResizeEnabled and an ObjectHandling
                    // section in the profile; without them MoveResize and None bind no
                    // drawing-layer functions.
                    if (CurrentInputProfil?.ObjectHandling != null && MoveResizeEnabled)
                    {
                        InputsHelper.BindInputViewerFunction(displayClientControl, drawingLayer, (int)ObjectHandlingMouseFunctions.MoveResize_SelectRegion, CurrentInputProfil.ObjectHandling.MoveResize_SelectRegion);
                        InputsHelper.BindInputViewerFunction(displayClientControl, drawingLayer, (int)ObjectHandlingMouseFunctions.MoveResize, CurrentInputProfil.ObjectHandling.MoveResize);
                        InputsHelper.BindInputViewerFunction(displayClientControl, drawingLayer, (int)ObjectHandlingMouseFunctions.SelectRegion, CurrentInputProfil.ObjectHandling.SelectRegion);
                    }
                    break;
                case ViewerTool.Ruler:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.Ruler, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.LineSelect:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.LineSelect, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.Line:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.Line, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.AngleMeasurement:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AngleMeasurement, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.AddTileSet:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AddTileSet, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.StampTileSet:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AddStampTileSet, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.AddAoi:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AddAOI, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.ZoomToSelection:
                case ViewerTool.SaveImage:
                case ViewerTool.StitchSelection:
                case ViewerTool.GetImage:
                case ViewerTool.GetStageRegion:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AreaSelect, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.FreeHandAreaSelect:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.FreeHandSelect, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.FreeHandSelect:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.FreeHandSelectPath, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.SelectPoint:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.SelectPoint, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                case ViewerTool.AddCircularTileSet:
                    displayClientControl.BindMouse(drawingLayer, (int)DrawingLayer.MouseFunctions.AddCircularTileSet, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                    break;
                // The alignment layer is activated with the DataContext cast to
                // ViewerControlViewModelBase, which is null for other DataContext types.
                case ViewerTool.AlignWorkflowLayer:
                    draggingAlignLayer.Activate(this.DataContext as ViewerControlViewModelBase); //when binding to the materialId we can remove this cast to the base type.
                    break;
                default:
                    throw new NotSupportedException("Given ViewerTool not supported: " + lastInstalledTool.ToString());
            }

            // Tile selection is bound for every tool except AngleMeasurement and StampTileSet, and
            // only when the profile has a TileSelection section.
            if (CurrentInputProfil?.TileSelection != null && lastInstalledTool != ViewerTool.AngleMeasurement && lastInstalledTool != ViewerTool.StampTileSet)
            {
                if (TileSelectionDoubleClick)
                {
                    if (tileSelector != null)
                    {
                        displayClientControl.Add(tileSelector);
                        // Double-click mode binds one function, with the left button combined with
                        // a raw button value as written.
                        displayClientControl.BindMouse(tileSelector, (int)TileSelectMouseFunctions.TileSelectByDoubleClick, Rendario.Imaging.DisplayClient.MouseButtons.Left | (Rendario.Imaging.DisplayClient.MouseButtons)8);
                    }
                }
                else
                {
                    // Click mode binds six functions: two from the profile and four fixed left-
                    // and right-button combinations.
                    if (tileSelector != null)
                    {
                        displayClientControl.Add(tileSelector);
                        InputsHelper.BindInputViewerFunction(displayClientControl, tileSelector, (int)TileSelectMouseFunctions.Multi, CurrentInputProfil.TileSelection.MultiByRow);
                        InputsHelper.BindInputViewerFunction(displayClientControl, tileSelector, (int)TileSelectMouseFunctions.Single, CurrentInputProfil.TileSelection.Multi);
                        displayClientControl.BindMouse(tileSelector, (int)TileSelectMouseFunctions.TileSelectByLeftClick, Rendario.Imaging.DisplayClient.MouseButtons.Left);
                        displayClientControl.BindMouse(tileSelector, (int)TileSelectMouseFunctions.AddTileToSelectLeftEdgeByRightClick, Rendario.Imaging.DisplayClient.MouseButtons.Right, Rendario.Imaging.DisplayClient.MouseModifiers.Control | Rendario.Imaging.DisplayClient.MouseModifiers.Shift);
                        displayClientControl.BindMouse(tileSelector, (int)TileSelectMouseFunctions.AddTileToSelectRightEdgeByRightClick, Rendario.Imaging.DisplayClient.MouseButtons.Right, (Rendario.Imaging.DisplayClient.MouseModifiers)12);
                        displayClientControl.BindMouse(tileSelector, (int)TileSelectMouseFunctions.TileSelectByRightClick, Rendario.Imaging.DisplayClient.MouseButtons.Right);
                    }
                }
            }

            // AlignmentInProgress is true only while the alignment tool is installed.
            if (draggingAlignLayer != null)
            {
                draggingAlignLayer.AlignmentInProgress = lastInstalledTool == ViewerTool.AlignWorkflowLayer;
            }

            // The layer selector is added only when the profile has an ObjectSelection section and
            // the tool is neither AngleMeasurement nor StampTileSet; function 0 is single and 1
            // multiple selection.
            if (selectionLayer != null && CurrentInputProfil?.ObjectSelection != null && lastInstalledTool != ViewerTool.AngleMeasurement && lastInstalledTool != ViewerTool.StampTileSet)
            {
                displayClientControl.Add(selectionLayer);
                InputsHelper.BindInputViewerFunction(displayClientControl, selectionLayer, 0, CurrentInputProfil.ObjectSelection.Single, selectionLayer.InputViewerKeys);
                InputsHelper.BindInputViewerFunction(displayClientControl, selectionLayer, 1, CurrentInputProfil.ObjectSelection.Multi, selectionLayer.InputViewerKeys);
            }

            // The pan-and-zoom inputs are always rebound; the layer may change the cursor only in
            // MoveResize, so other tools keep the cursor InstallTool set.
            if (panAndZoomLayer != null)
            {
                panAndZoomLayer.BindInputs(InputBindings, CurrentInputProfil);

                panAndZoomLayer.CanOverrideCursor = lastInstalledTool == ViewerTool.MoveResize;
            }
        }

        /// <summary>
        /// Rebuilds every binding with the same tool, used after the input profile changes.
        /// </summary>
        private void ResetInputsBindings()
        {
            this.ResetControlBindings();
            this.SetControlBindings();
        }
        #endregion

        /// <summary>
        /// The current MapsServices container; the off-screen drawing layers, the selection
        /// enumerator and the tile submenu's error dialog are built or resolved from it.
        /// </summary>
        public IServiceContainer ServiceContainer => MapsServices.Current;
    }
}
