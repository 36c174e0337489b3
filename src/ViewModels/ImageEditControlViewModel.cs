/*
 * View model for an image layer's edit panel. It follows the selected layer and, for image pyramid
 * layers, offers one-based plane and time-frame navigation along with pixel and physical size
 * values. Setting CurrentLayer flows into CurrentPyramidLayer, which moves the PropertyChanged
 * subscription to the new layer, recomputes visibility and availability flags and the cached
 * pyramid parameters, and then raises change notifications for every derived property.
 * Selection-service events are queued on the dispatcher to rebuild the list of plugin edit
 * controls. SwitchFramesCommand steps through the same range-checked setters, and OnDispose
 * detaches both event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Services;

namespace Maps.UI.ViewModels
{
    public class ImageEditControlViewModel : BasicLayerEditControlViewModel
    {
        #region Private Properties"

        private readonly ILicenseService licenseService;

        private readonly IImageDataService imageDataService;
        private readonly IImagePyramidManager imagePyramidManager;
        private readonly ISelectionService selectionService;
        private readonly IDispatcherService dispatcherService;
        private readonly IUIPluginContainer uiPluginContainer;
        private readonly IDialogService dialogService;

        /// <summary>
        /// Plugin id whose edit controls are used as the fallback when no control reports that it
        /// can serve the selected image layer.
        /// </summary>
        private readonly Guid offlineGuid;

        private readonly IPluginContainer pluginContainer;

        /// <summary>
        /// Parameters for the current pyramid layer, fetched on each layer change; null when no
        /// pyramid layer is selected, which makes the pixel properties return 0 or null.
        /// </summary>
        private ImagePyramid.PyramidParameters currentPyramidParameters;
        private ImagePyramidLayer currentPyramidLayer;
        private bool currentPlaneVisible;
        private bool currentTimeFrameVisible;
        private List<PluginLayerEditControlViewModel> listLayerControls;
        #endregion

        #region Commands

        public IMapsCommand SwitchFramesCommand { get; }

        #endregion

        #region Constructor
        /// <summary>
        /// Services are resolved from the static MapsServices locator, so they must be registered
        /// before this view model is built.
        /// </summary>
        public ImageEditControlViewModel(IPluginContainer pluginContainer)
        {
            this.pluginContainer = pluginContainer;

            licenseService = MapsServices.GetService<ILicenseService>();

            imageDataService = MapsServices.GetService<IImageDataService>();
            imagePyramidManager = MapsServices.GetService<IImagePyramidManager>();
            selectionService = MapsServices.GetService<ISelectionService>();
            dispatcherService = MapsServices.GetService<IDispatcherService>();
            uiPluginContainer = MapsServices.GetService<IUIPluginContainer>();
            dialogService = MapsServices.GetService<IDialogService>();

            // Guid.Parse throws if the OfflinePluginGuid app setting is absent or malformed, so
            // construction fails without it.
            offlineGuid = Guid.Parse(ConfigurationManager.AppSettings["OfflinePluginGuid"]);

            // Starts as an empty list so bindings and the status icon step in CurrentLayerChanged
            // never see null.
            ListLayerControls = new List<PluginLayerEditControlViewModel>();

            SwitchFramesCommand = new MapsCommand(parameter => SwitchFrames(parameter), "SwitchFramesCommand");

            // This subscription keeps the view model reachable from the selection service until
            // OnDispose removes it.
            selectionService.CurrentLayerChanged += CurrentLayerChanged;
        }

        /// <summary>
        /// Detaches from the current pyramid layer and the selection service; without this, the
        /// layer and the service keep calling into a disposed instance.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (currentPyramidLayer != null)
                {
                    currentPyramidLayer.PropertyChanged -= currentPyramidLayer_PropertyChanged;
                }

                selectionService.CurrentLayerChanged -= CurrentLayerChanged;
            }

            base.OnDispose(disposing);
        }
        #endregion Constructor

        public MultiChannelCorrelationViewModel MultiChannelCorrelationViewModel { get; set; }

        /// <summary>
        /// Single point where pyramid-specific state is rebuilt; CurrentLayer assigns it null for
        /// layers that are not ImagePyramidLayer.
        /// </summary>
        public ImagePyramidLayer CurrentPyramidLayer
        {
            get => currentPyramidLayer;
            private set
            {
                if (currentPyramidLayer != value)
                {
                    // The handler is moved from the old layer to the new one, so events from a
                    // deselected layer stop updating this view model.
                    if (currentPyramidLayer != null)
                    {
                        currentPyramidLayer.PropertyChanged -= currentPyramidLayer_PropertyChanged;
                    }

                    currentPyramidLayer = value;

                    if (currentPyramidLayer != null)
                    {
                        currentPyramidLayer.PropertyChanged += currentPyramidLayer_PropertyChanged;

                        CurrentPlaneVisible = (currentPyramidLayer.NumPlanes > 1);
                        CurrentTimeFrameVisible = (currentPyramidLayer.NumTimeFrames > 1);

                        // Any pixel-size fill-in below is written onto the object returned here.
                        currentPyramidParameters = imagePyramidManager.GetPyramidParameters(currentPyramidLayer.Guid);

                        //Image with no pixelsize parameters
                        //Use the horizontal and vertical field width from model to get pixel size
                        //This is older images

                        if (currentPyramidParameters != null
                            && currentPyramidParameters.PixelSize == null
                            && currentPyramidLayer.HorizontalFieldWidth != null)
                        {
                            // Older images carry only field widths, so pixel size is field width
                            // divided by pixel count; for example, a 100 µm horizontal field over
                            // 2000 pixels gives 0.05 µm per pixel.
                            var width = currentPyramidLayer.HorizontalFieldWidth / currentPyramidParameters.ImageSize.Width;
                            var height = currentPyramidLayer.VerticalFieldWidth / currentPyramidParameters.ImageSize.Height;
                            var widthLength = new SizeLength(width, height);

                            currentPyramidParameters.PixelSize = widthLength;

                            if (currentPyramidParameters.PhysicalSize == null)
                            {
                                // Physical size is built from the raw field-width values, and only
                                // when the parameters have none of their own.
                                var widthLengthForPhysical = new Length(currentPyramidLayer.HorizontalFieldWidth.RawValue);
                                var heightLengthForPhysical = new Length(currentPyramidLayer.VerticalFieldWidth.RawValue);

                                currentPyramidParameters.PhysicalSize = new SizeLength(widthLengthForPhysical, heightLengthForPhysical);
                            }
                        }


                        // Depths count as available with a first distance plus a non-zero spacing,
                        // or when every plane has an explicit depth and at least one differs from
                        // plane 0. Three planes all at depth 5 give false. NumPlanes is read after
                        // the field assignment above, so it already reflects the new layer.
                        PlaneDepthsAvailable = (CurrentPyramidLayer.FirstPlaneDistance != null &&
                                                CurrentPyramidLayer.PlaneSpacing != null &&
                                                CurrentPyramidLayer.PlaneSpacing != Length.Zero) ||
                                               (CurrentPyramidLayer.PlaneInfos?.Count(pi => pi.Value.Depth != null) == NumPlanes &&
                                                CurrentPyramidLayer.PlaneInfos.Any(pi => pi.Value.Depth != CurrentPyramidLayer.PlaneInfos[0].Depth));

                        // Exactly one slider mode applies: the plain plane index is shown only
                        // when depths are unavailable and there is more than one plane.
                        PlanesAvailable = PlaneDepthsAvailable == false && NumPlanes > 1;
                    }
                    else
                    {
                        currentPyramidParameters = null;

                        CurrentPlaneVisible = false;
                        CurrentTimeFrameVisible = false;
                        PlaneDepthsAvailable = false;
                        PlanesAvailable = false;
                    }

                    // Notifications go out only after all state is updated, so bindings read
                    // consistent values. PlaneDepthsAvailable and PlanesAvailable have no
                    // notifying setters and depend on these calls.
                    OnPropertyChanged("CurrentPyramidLayer");
                    OnPropertyChanged("CurrentPlane");
                    OnPropertyChanged("CurrentPlaneDepth");
                    OnPropertyChanged("CurrentTimeFrame");

                    OnPropertyChanged("FirstPlane");
                    OnPropertyChanged("FirstPlaneDepth");
                    OnPropertyChanged("NumPlanes");
                    OnPropertyChanged("NumTimeFrames");
                    OnPropertyChanged("MaxPlane");
                    OnPropertyChanged("MaxPlaneDepth");
                    OnPropertyChanged("MaxTimeFrame");
                    OnPropertyChanged("ImagePath");
                    OnPropertyChanged("PixelsHeight");
                    OnPropertyChanged("PixelsWidth");
                    OnPropertyChanged("PixelSizeWidth");
                    OnPropertyChanged("PixelSizeHeight");
                    OnPropertyChanged("PhysicalWidth");
                    OnPropertyChanged("PhysicalHeight");
                    OnPropertyChanged("PlaneDepthsAvailable");
                    OnPropertyChanged("PlanesAvailable");
                }
            }
        }

       public override Rendario.Applications.Perseus.Project.ILayer CurrentLayer
        {
            get => base.CurrentLayer;
            set
            {
                if (base.CurrentLayer != value)
                {
                    base.CurrentLayer = value;
                    // Visible is true for any ImageLayerBase, but only ImagePyramidLayer gets
                    // plane, frame and size data; other image layers show the defaults.
                    Visible = CurrentLayer is ImageLayerBase;
                    CurrentPyramidLayer = CurrentLayer as ImagePyramidLayer;
                }
            }
        }

        public bool CurrentPlaneVisible
        {
            get { return currentPlaneVisible; }
            private set
            {
                if (currentPlaneVisible != value)
                {
                    currentPlaneVisible = value;
                    OnPropertyChanged("CurrentPlaneVisible");
                }
            }
        }

        /// <summary>
        /// One-based view of the layer's zero-based plane index; returns 1 when no pyramid layer is
        /// selected.
        /// </summary>
        public int CurrentPlane
        {
            get
            {
                if (CurrentPyramidLayer != null)
                {
                    return CurrentPyramidLayer.CurrentPlane + 1;  // The EditControl presents this information starting in 1
                }

                return 1;
            }
            set
            {
                // Values outside FirstPlane..MaxPlane are ignored without feedback; with 5 planes,
                // setting 6 leaves the plane unchanged, which is how SwitchFrames stops at the
                // ends.
                if (CurrentPyramidLayer != null
                    && value >= FirstPlane
                    && value <= MaxPlane)
                {
                    CurrentPyramidLayer.CurrentPlane = value - 1; // The CurrentPlane is 0 based
                    OnPropertyChanged("CurrentPlane");
                    // Depth is derived from the plane, so it is raised as well.
                    OnPropertyChanged("CurrentPlaneDepth");
                }
            }
        }

        public int FirstPlane => 1;

        public Length FirstPlaneDepth => GetPlaneDepth(FirstPlane - 1);

        /// <summary>
        /// Equals NumPlanes, because FirstPlane is 1.
        /// </summary>
        public int MaxPlane => FirstPlane + NumPlanes - 1;

        public Length MaxPlaneDepth => GetPlaneDepth(MaxPlane - 1);

        public int NumPlanes
        {
            get
            {
                if (CurrentPyramidLayer != null)
                {
                    return CurrentPyramidLayer.NumPlanes;
                }

                return 1;
            }
        }

        public Length CurrentPlaneDepth => GetPlaneDepth(CurrentPlane - 1);

        /// <summary>
        /// Takes a zero-based index. An explicit per-plane depth wins. Otherwise, when both spacing
        /// and first distance exist, the depth is linear; for example, first distance 2 µm, spacing
        /// 0.5 µm and index 4 give 4 µm. Otherwise the result is null.
        /// </summary>
        private Length GetPlaneDepth(int planeIndex)
        {
            if (CurrentPyramidLayer != null)
            {
                var planes = CurrentPyramidLayer.GetPlaneInfo(planeIndex);

                if ((planes == null || planes.Depth == null)
                    && CurrentPyramidLayer.PlaneSpacing != null
                    && CurrentPyramidLayer.FirstPlaneDistance != null)
                {
                    return CurrentPyramidLayer.FirstPlaneDistance + (double)planeIndex * CurrentPyramidLayer.PlaneSpacing;
                }

                return planes?.Depth?.ToRendarioType();
            }

            return null;
        }

        /// <summary>
        /// A tenth of the plane count, with a minimum of one: 35 planes give 3, and 7 planes give
        /// 1.
        /// </summary>
        public int LargePlaneChange => Math.Max(NumPlanes / 10, 1);

        public DoubleCollection PlaneTicks
        {
            get
            {
                // Tick spacing grows in tiers with the plane count; for 60 planes the spacing is
                // 10, so the ticks are 1, 10, 20 … 60.
                var spacing = NumPlanes > 100 ? 20 : NumPlanes > 50 ? 10 : NumPlanes > 20 ? 5 : 1;
                var tickList = new List<double> { 1 };
                for (var i = spacing; i <= NumPlanes; i += spacing)
                {
                    tickList.Add(i);
                }

                return new DoubleCollection(tickList);
            }
        }

        /// <summary>
        /// Set only in the CurrentPyramidLayer setter, which also raises their notifications.
        /// </summary>
        public bool PlaneDepthsAvailable { get; private set; }
        public bool PlanesAvailable { get; private set; }
        public int FirstTimeFrame => 1;

        /// <summary>
        /// Returns 0 without a pyramid layer, whereas CurrentPlane returns 1 in the same case.
        /// </summary>
        public int CurrentTimeFrame
        {
            get
            {
                if (CurrentPyramidLayer != null)
                {
                    return CurrentPyramidLayer.CurrentTimeFrame + 1;
                }

                return 0;
            }
            set
            {
                // Accepts 1..MaxTimeFrame; other values are dropped in the same way as in
                // CurrentPlane.
                if (CurrentPyramidLayer != null
                    && value >= 1
                    && value <= MaxTimeFrame)
                {
                    CurrentPyramidLayer.CurrentTimeFrame = value - 1;
                    OnPropertyChanged("CurrentTimeFrame");
                }
            }
        }

        public int MaxTimeFrame => NumTimeFrames;

        public int NumTimeFrames
        {
            get
            {
                if (CurrentPyramidLayer != null)
                {
                    return CurrentPyramidLayer.NumTimeFrames;
                }

                return 1;
            }
        }

        public int LargeTimeFrameChange
        {
            get
            {
                // A tenth of the frame count, with a floor of 10: 250 frames give 25, and 40
                // frames give 4, which is raised to 10.
                var largeChange = (int)(MaxTimeFrame * 0.1);
                return largeChange < 10 ? 10 : largeChange;
            }
        }

        public bool CurrentTimeFrameVisible
        {
            get { return currentTimeFrameVisible; }
            private set
            {
                if (currentTimeFrameVisible != value)
                {
                    currentTimeFrameVisible = value;
                    OnPropertyChanged("CurrentTimeFrameVisible");
                }
            }
        }

        /// <summary>
        /// Evaluated on each read; the panel is also read-only whenever the OfflineAnalysis license
        /// is not activated.
        /// </summary>
        public override bool IsReadOnly => base.IsReadOnly || !licenseService.GetLicense(LicenseOptionName.OfflineAnalysis).IsActivated;

        /// <summary>
        /// This reads the layer Guid directly, and is null when no pyramid layer is selected.
        /// </summary>
        public string ImagePath => CurrentPyramidLayer != null ? imageDataService.GetImagePath(CurrentPyramidLayer.Guid) : null;

        /// <summary>
        /// Always replaced with a new list rather than modified in place, because only assignment
        /// raises the change notification.
        /// </summary>
        public List<PluginLayerEditControlViewModel> ListLayerControls
        {
            get { return listLayerControls; }
            private set
            {
                if (listLayerControls != value)
                {
                    listLayerControls = value;
                    OnPropertyChanged("ListLayerControls");
                }
            }
        }

        public int PixelsWidth => (currentPyramidParameters != null) ? currentPyramidParameters.ImageSize.Width : 0;

        public int PixelsHeight => (currentPyramidParameters != null) ? currentPyramidParameters.ImageSize.Height : 0;

        public Length PixelSizeWidth => currentPyramidParameters?.PixelSize?.Width;

        public Length PixelSizeHeight => currentPyramidParameters?.PixelSize?.Height;

        /// <summary>
        /// Reads the layer's field widths directly, not the PhysicalSize that may have been filled
        /// in on the parameters.
        /// </summary>
        public Length PhysicalWidth => CurrentPyramidLayer?.HorizontalFieldWidth;

        public Length PhysicalHeight => CurrentPyramidLayer?.VerticalFieldWidth;

        /// <summary>
        /// Keeps visibility and upper bounds in step when the selected layer's plane or frame count
        /// changes after selection; other property names are ignored.
        /// </summary>
        private void currentPyramidLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NumPlanes")
            {
                CurrentPlaneVisible = (currentPyramidLayer.NumPlanes > 1);
                OnPropertyChanged("NumPlanes");
                OnPropertyChanged("MaxPlane");
                OnPropertyChanged("MaxPlaneDepth");
            }
            else if (e.PropertyName == "NumTimeFrames")
            {
                CurrentTimeFrameVisible = (currentPyramidLayer.NumTimeFrames > 1);
                OnPropertyChanged("NumTimeFrames");
                OnPropertyChanged("MaxTimeFrame");
            }
        }

        /// <summary>
        /// Work is queued on the dispatcher. The selection is read again when the work runs, so it
        /// reflects the selection at that moment rather than at the time the event fired.
        /// </summary>
        private void CurrentLayerChanged(object sender, EventArgs eventArgs)
        {
            dispatcherService.BeginInvoke(() =>
            {
                try
                {
                    var newControls = new List<PluginLayerEditControlViewModel>();

                    // Add controls only if the selected layer is an image layer.
                    var selectedImageLayer = selectionService.CurrentLayer as IImageLayer;
                    if (selectedImageLayer != null)
                    {
                        // Keeps only controls that say they can serve this layer; if none do, the
                        // offline plugin's controls are used instead.
                        var imageLayerEditControls = uiPluginContainer.GetControlInterfaces<IImageLayerEditControl>().Where(c => c.CanServe(selectedImageLayer));
                        if (!imageLayerEditControls.Any())
                        {
                            imageLayerEditControls = uiPluginContainer.GetControlInterfaces<IImageLayerEditControl>().Where(c => c.PluginGuid == offlineGuid);
                        }

                        foreach (var lec in imageLayerEditControls)
                        {
                            // Each entry is tagged with the selected layer's PluginGuid, not the
                            // plugin id of the control.
                            newControls.Add(new PluginLayerEditControlViewModel(
                                selectedImageLayer.PluginGuid,
                                lec.Header,
                                lec.Control,
                                lec.RequestedPositionInUi));
                        }

                        // Sorted by requested UI position; OrderBy is stable, so entries with
                        // equal positions keep the plugin container's order.
                        ListLayerControls = newControls
                            .OrderBy(lc => lc.Position)
                            .ToList();

                    }
                    else
                    {
                        ListLayerControls = newControls;
                    }

                    // Icon providers run even when the selection is not an image layer, receiving
                    // null. A non-null icon is attached only to the first control, and a later
                    // provider's icon replaces an earlier one.
                    var statusControls = pluginContainer.GetServices<ILayerIconProvider>();
                    foreach (var plugin in statusControls)
                    {
                        Control control = plugin.GetStatusIconControl(selectedImageLayer);
                        if (control != null && ListLayerControls.Count > 0)
                        {
                            ListLayerControls[0].StatusIconControl = control;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are caught inside the queued work, because anything thrown there
                    // would not reach the event raiser.
                    var message = "Failed to change layer selection.";
                    dialogService.ShowUnexpectedError(message, ex);
                    Log.Error($"{nameof(ImageEditControlViewModel)}: {message}", ex);
                }
            });
        }

        /// <summary>
        /// Accepts only strings that contain "Parameter". "Next" steps forward by one, and anything
        /// else steps back by one. "Depth" or "MultiPlane" is checked before "TimeFrame", so a
        /// string with both moves the plane. For example, "NextDepthParameter" moves from plane 2
        /// to plane 3. Steps past either end are dropped by the range-checked setters.
        /// </summary>
        private void SwitchFrames(object commandParameter)
        {
            try
            {
                if (commandParameter is string param
                    && param.Contains("Parameter"))
                {
                    var direction = param.Contains("Next") ? 1 : -1;

                    if (param.Contains("Depth") || param.Contains("MultiPlane"))
                    {
                        CurrentPlane += direction;
                    }
                    else if (param.Contains("TimeFrame"))
                    {
                        CurrentTimeFrame += direction;
                    }
                }
            }
            catch (Exception ex)
            {
                var message = "Failed to load next image.";
                dialogService.ShowUnexpectedError(message, ex);
                Log.Error($"{nameof(ImageEditControlViewModel)}: {message}", ex);
            }
        }
    }
}
