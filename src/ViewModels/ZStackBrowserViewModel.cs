/*
 * Drives a z-stack browser that shows a grid of image stacks around one selected tile of a tile
 * layer and lets the user step through its focus planes. Opening binds the current tile layer and
 * asks the z-stack service to switch to it. From then on, the service's PlaneUpdated and
 * TileLayerChanged events set the shared plane index, and RefreshStacks pushes that index to every
 * ZStackImageViewModel. RefreshImageStacks sizes the stack collection from the browser settings,
 * maps each grid cell to a tile around SelectedTile, and places cells outward from the selected
 * one using stitching registrations or the nominal overlap step. Project-watcher events evict
 * matching entries from the shared image cache, and events of the current tile layer refresh the
 * stacks they affect.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Media;
using Maps.Common.Extensions;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Logging;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Rendario.Types;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Extends the histogram slider base so that its gray range and channel Setup serve all stacks
    /// at once. The GrayMin and GrayMax overrides also keep normalized copies in the 0 to 1 range.
    /// </summary>
    public class ZStackBrowserViewModel : HistogramSliderViewModel, ILayerDependant
    {
        private readonly IPerseusApplication application;
        private readonly IProjectService projectManager;
        private readonly IProjectWatcher projectWatcher;
        private readonly IStitchManager stitchManager;
        private readonly ILayoutService layoutService;
        /// <summary>
        /// The z-stack service owns plane navigation. This view model requests planes from it and
        /// only updates its own index from the service's events.
        /// </summary>
        private readonly IZStackBrowserService zStackService;
        private readonly IUIPluginContainer uiPluginContainer;
        private readonly Maps.Plugins.Interfaces.Services.DialogService.IDialogService dialogService;
        private readonly IDispatcherService dispatcher;
        private readonly MainWindowViewModel parent;
        
		/// <summary>
		/// Remembers the zero-based plane of each tile layer, keyed by the layer's Guid. The
		/// TileLayer setter writes it when switching away from a layer, and Open reads it, so
		/// reopening a layer returns to the plane it was left on.
		/// </summary>
		private readonly IDictionary<Guid, int> zIndexHistory = new Dictionary<Guid, int>();
        /// <summary>
        /// The loader and its cache are shared by every stack view model. The cache capacity comes
        /// from the settings in megabytes.
        /// </summary>
        private ZStackImageLoader imageLoader;
        private ZStackImageCache imageCache;
        /// <summary>
        /// Stitching data of the open layer, which GetRelativePosition reads for registration
        /// offsets. It is reset to null whenever TileLayer changes.
        /// </summary>
        private StitchingDataStore stitchingData;
        private IPlaneStatusProvider planeStatusProvider;
        /// <summary>
        /// The public ZIndexMin and ZIndexMax values used when no layer and tile are shown.
        /// </summary>
        private const int zindexMinimum = 0;
        private const int zindexMaximum = 1;
        private bool isOpen;
        /// <summary>
        /// Threshold on ZIndexMax minus ZIndexMin. At 11 or more the accurate slider activates, and
        /// the same value is the default minimum slider range.
        /// </summary>
        private const int minRangeAvailability = 11;
        private ZStackBrowserSettings browserSettings;
        /// <summary>
        /// currentLayer follows the caller's layer selection, and currentTileLayer holds the same
        /// object when it is a tile layer. The tileLayer field is only set while the browser is
        /// open.
        /// </summary>
        private ILayer currentLayer;
        private TileLayer currentTileLayer;
        private bool isGotoPlaneVisible;
        private TileLayer tileLayer;
        /// <summary>
        /// The tile that the stack grid is centred on.
        /// </summary>
        private TileData selectedTile;
        private double brightness;
        private double contrast;
        private double defaultGamma;
        /// <summary>
        /// Zero-based plane index shared by all stacks, or -1 when nothing is shown. The public
        /// ZIndex and SpinnableZIndex add one to it.
        /// </summary>
        private int zIndex;
        /// <summary>
        /// zIndexMin and zIndexMax hold their public values minus one.
        /// </summary>
        private int zIndexMin;
        private string planeLabel;
        private Length currentFocusPlane;
        private Length maxFocusPlane;
        private string maxFocusPlaneLabel;
        private Length minFocusPlane;
        private string minFocusPlaneLabel;
        private double grayMinFloat;
        private double grayMaxFloat;
        /// <summary>
        /// Read-only snapshot of the open layer's channel definitions.
        /// </summary>
        private IList<ChannelDefinition> availableChannels;
        private ChannelDefinition currentChannel;
        /// <summary>
        /// Starting plane spacing, replaced by the layer's PlaneSpacing when a tile layer opens.
        /// </summary>
        private Length focusStep = new Length(20d, LinearUnit.Micrometers);
        /// <summary>
        /// One stack view model per visible grid cell, in row-major order.
        /// </summary>
        private ObservableCollection<ZStackImageViewModel> imageStacks = new ObservableCollection<ZStackImageViewModel>();
        private int pixelDepth = 8;
        private double gamma = 1d;
        private int zIndexMax = zindexMaximum;


        /// <summary>
        /// Subscribes to the z-stack service, the project watcher and the project manager for the
        /// view model's whole lifetime; OnDispose detaches them all. It then builds the cache and
        /// loader from the current settings and creates one stack per grid cell.
        /// </summary>
        public ZStackBrowserViewModel(IPerseusApplication application, IZStackBrowserService zStackBrowserService, MainWindowViewModel parent)
        {
            this.application = application;
            zStackService = zStackBrowserService;
            projectManager = application.ServiceContainer.GetService<IProjectService>();
            projectWatcher = application.ProjectWatcher;
            stitchManager = application.StitchManager;
            layoutService = application.ServiceContainer.GetService<ILayoutService>();
            uiPluginContainer = application.ServiceContainer.GetService<IUIPluginContainer>();
            dialogService = application.ServiceContainer.GetService<Maps.Plugins.Interfaces.Services.DialogService.IDialogService>();
            dispatcher = application.ServiceContainer.GetService<IDispatcherService>();
            zStackService.SettingsChanged += ZStackService_SettingsChanged;
            zStackService.OpenZStackRequested += ZStackService_OpenZStackRequested;
            zStackService.ResetPlaneChanged += zStackBrowserService_ResetPlaneChanged;
            zStackService.ClearingTooltipChanged += ZStackService_ClearingTooltipChanged;
            zStackService.PlanesNavigationAbilityRequested += ZStackService_PlanesNavigationAbilityRequested;
            zStackService.PlaneStatusProviderChanged += ZStackService_PlaneStatusProviderChanged;

            // Settings are read before the cache, the loader and the stack loop, because all three
            // depend on them. The BrowserSettings property used in the loop returns this same
            // field.
            browserSettings = zStackService.GetSettings();
            // Casting the first factor to long makes the whole multiplication 64-bit. For example,
            // 4096 MB gives 4,294,967,296 bytes instead of overflowing an int.
            imageCache = new ZStackImageCache((long)browserSettings.MaxImagesCapacityMB * 1024 * 1024);
            imageLoader = new ZStackImageLoader(imageCache);
            imageLoader.Settings = browserSettings;
            projectWatcher.TileDeleted += ProjectWatcher_TileDeleted;
            projectWatcher.TileImageChanged += ProjectWatcher_TileImageChanged;
            projectWatcher.TileImageRenamed += ProjectWatcher_TileImageRenamed;
            projectWatcher.TileLayerReset += ProjectWatcher_TileLayerReset;

            // The provider may be absent; PlaneStatus then yields the default status.
            planeStatusProvider = zStackService.PlaneStatusProvider;

            if (planeStatusProvider != null)
            {
                planeStatusProvider.StatusUpdated += PlaneStatusProvider_StatusUpdated;
            }

            // Open is only offered for a layer that the service reports as a z-stack.
            // CheckOpenCommand re-queries this when the layer or its plane count changes.
            OpenCommand = new MapsCommand(_ => Open(), () => zStackService.IsTileLayerZStack(Adapters.CreateAdapter(CurrentTileLayer)), nameof(OpenCommand), false);
            GotoPlaneCommand = new MapsCommand(_ => GotoPlane(), CanGotoPlaneCommandExecute, nameof(GotoPlaneCommand), false);
            UseThisPlaneForDisplayCommand = new MapsCommand(_ => UseThisPlaneForDisplay(), nameof(UseThisPlaneForDisplayCommand), false);
            UseThisPlaneAsReferenceCommand = new MapsCommand(_ => UseThisPlaneAsReference(), nameof(UseThisPlaneAsReferenceCommand), false);
            ResetThisPlaneCommand = new MapsCommand(_ => ResetThisPlane(), nameof(ResetThisPlaneCommand), false);
            StepPlaneUpCommand = new MapsCommand(_ => StepPlaneUp(), nameof(StepPlaneUpCommand), false);
            StepPlaneDownCommand = new MapsCommand(_ => StepPlaneDown(), nameof(StepPlaneDownCommand), false);
            this.parent = parent;
            // Creates NumColumns times NumRows stacks up front. RefreshImageStacks later grows or
            // trims the collection when the settings change.
            for (int i = 0; i < BrowserSettings.NumColumns * BrowserSettings.NumRows; i++)
            {
                imageStacks.Add(new ZStackImageViewModel(this, imageLoader));
            }

            // Hides the base panel's title and close button, uses white as the slider's top color
            // and sets no LUT name.
            TitleVisible = false;
            SliderMaxColor = Colors.White;
            LutName = null;
            CloseButtonIsVisible = false;
			// Subscribed last and detached in OnDispose.
			projectManager.CurrentProjectChanging += ProjectManager_CurrentProjectChanging;
        }

		private void ProjectManager_CurrentProjectChanging(object sender, CurrentProjectChangedEventArgs e)
		{
			// Clear out the zIndexHistory when the project changes because tile layer GUIDs won't be reused.
			zIndexHistory.Clear();
		}

		/// <summary>
		/// Evicts every cached image whose key contains the layer's project path. A layer without a
		/// path leaves the cache untouched.
		/// </summary>
		private void ProjectWatcher_TileLayerReset(object sender, TileLayerResetEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.TileLayer.ProjectFileSystemPath))
            {
                imageCache.RemoveAll(key => key.Contains(e.TileLayer.ProjectFileSystemPath));
            }
        }

        /// <summary>
        /// Evicts cache keys that contain either the old or the new file name, so no entry cached
        /// under either name survives the rename. Matching is by substring, so any key that merely
        /// contains a name is evicted as well.
        /// </summary>
        private void ProjectWatcher_TileImageRenamed(object sender, TileImageRenamedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.OldFilename))
            {
                imageCache.RemoveAll(key => key.Contains(e.OldFilename));
            }

            if (!string.IsNullOrEmpty(e.NewFilename))
            {
                imageCache.RemoveAll(key => key.Contains(e.NewFilename));
            }
        }

        /// <summary>
        /// Works like the rename handler. Entries under both the previous and the current file name
        /// are dropped by substring match, so the changed image is not served from the cache.
        /// </summary>
        private void ProjectWatcher_TileImageChanged(object sender, TileImageChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.OldFilename))
            {
                imageCache.RemoveAll(key => key.Contains(e.OldFilename));
            }

            if (!string.IsNullOrEmpty(e.NewFilename))
            {
                imageCache.RemoveAll(key => key.Contains(e.NewFilename));
            }
        }

        /// <summary>
        /// Runs only while open and with a channel selected. It walks every plane, channel and time
        /// frame of the deleted tile and evicts each non-empty file name from the cache; for
        /// example, 20 planes, 3 channels and 1 frame give 60 names.
        /// </summary>
        private void ProjectWatcher_TileDeleted(object sender, TileDeletedEventArgs e)
        {
            if (CurrentChannel != null && isOpen)
            {
                for (int p = 0; p < e.TileLayer.Planes; p++)
                {
                    for (int ch = 0; ch < e.TileLayer.ChannelDefinitions.Count; ch++)
                    {
                        for (int t = 0; t < e.TileLayer.TimeFrames; t++)
                        {
                            string tileFilename = e.Tile.GetImageFilename(ch, p, t);

                            if (!string.IsNullOrEmpty(tileFilename))
                            {
                                imageCache.RemoveAll(key => key.Contains(tileFilename));
                            }
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Resizing the layer changes which tiles fall inside the grid, so the whole layout is
		/// rebuilt.
		/// </summary>
		private void CurrentTileLayer_Resized(object sender, TileLayerResizedEventArgs e)
		{
			RefreshImageStacks();
		}

		/// <summary>
		/// Refreshes only the stacks that show the renamed image's tile, channel index and plane.
		/// </summary>
		private void CurrentTileLayer_TileImageRenamed(object sender, TileImageRenamedEventArgs e)
        {
            foreach (var imageStackViewModel in imageStacks)
            {
                if (imageStackViewModel.Row == e.Row &&
                    imageStackViewModel.Column == e.Column &&
                    imageStackViewModel.CurrentChannelIndex == e.Channel &&
                    imageStackViewModel.PlaneIndex == e.Plane)
                {
                    imageStackViewModel.RefreshImage();
                }
            }
        }

        /// <summary>
        /// Uses the same matching as for renames: a stack refreshes only when its row, column,
        /// channel index and plane all equal those of the changed image.
        /// </summary>
        private void CurrentTileLayer_TileImageChanged(object sender, TileImageChangedEventArgs e)
        {
            foreach (var imageStackViewModel in imageStacks)
            {
                if (imageStackViewModel.Row == e.Row &&
                    imageStackViewModel.Column == e.Column &&
                    imageStackViewModel.CurrentChannelIndex == e.Channel &&
                    imageStackViewModel.PlaneIndex == e.Plane)
                {
                    imageStackViewModel.RefreshImage();
                }
            }
        }

        /// <summary>
        /// Refreshes the first stack that shows the deleted tile and then stops. The grid mapping
        /// gives each tile at most one cell.
        /// </summary>
        private void CurrentTileLayer_TileDeleted(object sender, TileDeletedEventArgs e)
        {
            foreach (var imageStackViewModel in imageStacks)
            {
                if (imageStackViewModel.Row == e.Tile.Row &&
                    imageStackViewModel.Column == e.Tile.Column)
                {
                    imageStackViewModel.RefreshImage();
                    break;
                }
            }
        }

        /// <summary>
        /// A full layer reset refreshes every stack, whatever plane it shows.
        /// </summary>
        private void CurrentTileLayer_LayerReset(object sender, TileLayerResetEventArgs e)
        {
            foreach (var imageStackViewModel in imageStacks)
            {
                imageStackViewModel.RefreshImage();
            }
        }

        /// <summary>
        /// Refreshes only the stacks whose plane index equals the reset plane.
        /// </summary>
        private void CurrentTileLayer_LayerPlaneReset(object sender, TileLayerPlaneResetEventArgs e)
        {
            foreach (var imageStackViewModel in imageStacks)
            {
                if (imageStackViewModel.PlaneIndex == e.Plane)
                {
                    imageStackViewModel.RefreshImage();
                }
            }
        }

        private void CurrentTileLayer_DisplayPlaneChanged(object sender, EventArgs e)
        {
        }

        private void CurrentTileLayer_ReferencePlaneChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only a change of Planes re-queries the Open command, whose CanExecute asks the service
        /// whether the layer is a z-stack.
        /// </summary>
        private void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Planes")
            {
                CheckOpenCommand();
            }
        }

        /// <summary>
        /// Raises PlaneStatus first. It then moves the StatusUpdated subscription from the old
        /// provider to the service's new one, so only the current provider notifies this view
        /// model.
        /// </summary>
        private void ZStackService_PlaneStatusProviderChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("PlaneStatus");

            if (planeStatusProvider != null)
            {
                planeStatusProvider.StatusUpdated -= PlaneStatusProvider_StatusUpdated;
            }

            planeStatusProvider = zStackService.PlaneStatusProvider;

            if (planeStatusProvider != null)
            {
                planeStatusProvider.StatusUpdated += PlaneStatusProvider_StatusUpdated;
            }
        }

        /// <summary>
        /// Open returns at once if the browser is already open, so repeated requests have no
        /// effect.
        /// </summary>
        private void ZStackService_OpenZStackRequested(object sender, EventArgs e)
        {
            Open();
        }

        private void PlaneStatusProvider_StatusUpdated(object s, EventArgs args)
        {
            OnPropertyChanged("PlaneStatus");
        }

        /// <summary>
        /// The BrowserSettings setter resizes the cache and rebuilds the stacks. Queueing it on the
        /// dispatcher runs that work on the dispatcher thread, whatever thread raised the event.
        /// </summary>
        private void ZStackService_SettingsChanged(object sender, ZStackSettingsEventArgs e)
        {
            dispatcher.BeginInvoke(new Action(() => BrowserSettings = e.Settings));
        }

        /// <summary>
        /// Re-raises the flags that depend on navigation and copies the service's NavigationEnabled
        /// to each stack.
        /// </summary>
        private void ZStackService_PlanesNavigationAbilityRequested(object sender, StatusArgs e)
        {
            OnPropertyChanged("EditingEnabled");
            OnPropertyChanged("AccurateSliderActivated");
            OnPropertyChanged("MultiplePlanesVisible");

            foreach (var imageStackViewModel in imageStacks)
            {
                imageStackViewModel.Enabled = zStackService.NavigationEnabled;
            }
        }

        public IZStackBrowserService ZStackService
        {
            get { return zStackService; }
        }

        /// <summary>
        /// Assigning settings pushes them to the loader and resizes the cache, using the same
        /// megabyte-to-byte conversion as the constructor. It then rebuilds the grid, so a change
        /// of NumRows or NumColumns adds or disposes stacks.
        /// </summary>
        public ZStackBrowserSettings BrowserSettings
        {
            get { return browserSettings; }
            private set
            {
                browserSettings = value;
                OnPropertyChanged("BrowserSettings");
                imageLoader.Settings = browserSettings;
                imageCache.ChangeCapacityTo((long)browserSettings.MaxImagesCapacityMB * 1024 * 1024);
                RefreshImageStacks();
            }
        }

        public IUIPluginContainer UIPluginContainer
        {
            get { return uiPluginContainer; }
        }

        /// <summary>
        /// Changing the layer swaps the PropertyChanged subscription and mirrors tile layers into
        /// CurrentTileLayer (other layers give null). It then re-queries Open and closes the
        /// browser if the z-stack layout is showing. Setting the same layer does nothing.
        /// </summary>
        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            set
            {
                if (currentLayer != value)
                {
                    if (currentLayer != null)
                    {
                        ((INotifyPropertyChanged)currentLayer).PropertyChanged -= currentLayer_PropertyChanged;
                    }

                    currentLayer = value;

                    if (currentLayer != null)
                    {
                        ((INotifyPropertyChanged)currentLayer).PropertyChanged += currentLayer_PropertyChanged;
                    }

                    OnPropertyChanged("CurrentLayer");
                    CurrentTileLayer = value as TileLayer;
                    CheckOpenCommand();

                    if (layoutService.ActualLayout == layoutService.ZStackViewerLayout)
                    {
                        Close();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the eight layer-event subscriptions from the previous tile layer to the new one.
        /// This setter has no equality check, so assigning the same layer detaches and then
        /// reattaches its handlers.
        /// </summary>
        public TileLayer CurrentTileLayer
        {
            get { return currentTileLayer; }
            private set
            {
                if (currentTileLayer != null)
                {
                    currentTileLayer.DisplayPlaneChanged -= CurrentTileLayer_DisplayPlaneChanged;
                    currentTileLayer.ReferencePlaneChanged -= CurrentTileLayer_ReferencePlaneChanged;
                    currentTileLayer.LayerPlaneReset -= CurrentTileLayer_LayerPlaneReset;
                    currentTileLayer.LayerReset -= CurrentTileLayer_LayerReset;
                    currentTileLayer.TileDeleted -= CurrentTileLayer_TileDeleted;
                    currentTileLayer.TileImageChanged -= CurrentTileLayer_TileImageChanged;
                    currentTileLayer.TileImageRenamed -= CurrentTileLayer_TileImageRenamed;
                    currentTileLayer.Resized -= CurrentTileLayer_Resized;
                }

                currentTileLayer = value;

                if (currentTileLayer != null)
                {
                    currentTileLayer.DisplayPlaneChanged += CurrentTileLayer_DisplayPlaneChanged;
                    currentTileLayer.ReferencePlaneChanged += CurrentTileLayer_ReferencePlaneChanged;
                    currentTileLayer.LayerPlaneReset += CurrentTileLayer_LayerPlaneReset;
                    currentTileLayer.LayerReset += CurrentTileLayer_LayerReset;
                    currentTileLayer.TileDeleted += CurrentTileLayer_TileDeleted;
                    currentTileLayer.TileImageChanged += CurrentTileLayer_TileImageChanged;
                    currentTileLayer.TileImageRenamed += CurrentTileLayer_TileImageRenamed;
                    currentTileLayer.Resized += CurrentTileLayer_Resized;
                }

                OnPropertyChanged("CurrentTileLayer");
            }
        }

        public IMapsCommand OpenCommand { get; }

        /// <summary>
        /// Raises CanExecuteChanged through the dispatcher, because its callers include layer
        /// PropertyChanged handlers.
        /// </summary>
        private void CheckOpenCommand()
        {
            dispatcher.BeginInvoke(new Action(() => OpenCommand.RaiseCanExecuteChanged()));
        }

        /// <summary>
        /// The service's plane and layer handlers are attached before ChangeLayerTo, so the changes
        /// it reports reach this view model. isOpen becomes true only after the layer, the parent
        /// viewer and the range values are set up.
        /// </summary>
        private void Open()
        {
            if (isOpen)
            {
                return;
            }

            Log.Info("Z-Stack browser opening");
            zStackService.PlaneUpdated += zStackBrowserService_PlaneUpdated;
            zStackService.TileLayerChanged += zStackBrowserService_TileLayerChanged;

            TileLayer layer = CurrentLayer as TileLayer;

            // A layer with at least one plane starts on its remembered plane, or else on its
            // reference plane. Any other layer makes the service clear its layer, with plane -1.
            if (layer != null && layer.Planes >= 1)
            {
                int planeIndex;
                // History values are zero-based, as saved by the TileLayer setter.
                if (!zIndexHistory.TryGetValue(CurrentLayer.Guid, out planeIndex))
                {
                    planeIndex = layer.ReferencePlane;
                }

                zStackService.ChangeLayerTo(Adapters.CreateAdapter(layer), planeIndex);
            }
            else
            {
                zStackService.ChangeLayerTo((Maps.Plugins.Interfaces.ITileLayer)null, -1);
            }

            // Setting TileLayer loads the layer's channels, selected tile and stacks.
            TileLayer = layer;
            OnRequestShowZStackBrowser();
            GotoPlaneCommand.RaiseCanExecuteChanged();
            // While the browser is open, the parent's alignment viewer is pointed at the same
            // layer and centred on it. Close releases it.
            parent.AlignmentInProgress = true;
            parent.TileAlignmentViewModel.ViewerViewModel.CurrentLayer = tileLayer;
            parent.TileAlignmentViewModel.ViewerViewModel.DisplayedLayer = tileLayer;
            parent.TileAlignmentViewModel.ViewerViewModel.CenterOn(tileLayer, false);
            RefreshValues();
            isOpen = true;
        }

        public IMapsCommand GotoPlaneCommand { get; }

        /// <summary>
        /// Runs only with a microscope manager and a plane that is shown. The focus call runs on a
        /// thread-pool thread, and SetFocusOnThread reports any failure.
        /// </summary>
        private void GotoPlane()
        {
            if (application.ActiveMicroscopeManager != null && zIndex >= TileLayer.FirstPlaneIndex)
            {
                Tuple<Length, string> planeInfo = DeterminePlaneInfo(zIndex);
                Length focus = planeInfo.Item1;
                ThreadPool.QueueUserWorkItem(o => SetFocusOnThread(RendarioTypesConversions.ToBaseType(focus)));
            }
        }

        /// <summary>
        /// Computes the minimum slider range. With a layer and either a valid depth or a negative
        /// ZIndex, it uses ten percent of the plane count by integer division when the accurate
        /// slider is active: 35 planes give 3, and 5 planes give 0, which becomes 1. In every other
        /// case it returns 11.
        /// </summary>
        private int GetMinRange()
        {
            if (TileLayer != null && (ZIndex < 0 || IsDepthValid))
            {
                int tenPercent = TileLayer.Planes * 10 / 100;
                if (tenPercent < 1)
                {
                    return 1;
                }

                return AccurateSliderActivated ? tenPercent : MinRangeAvailability;
            }

            return MinRangeAvailability;
        }

        /// <summary>
        /// As a side effect it updates IsGotoPlaneVisible. The button therefore shows whenever the
        /// active manager supports focus, even when this layer cannot be focused.
        /// </summary>
        private bool CanGotoPlaneCommandExecute()
        {
            IMicroscopeFocus microscopeFocus = application.ActiveMicroscopeManager as IMicroscopeFocus;
            IsGotoPlaneVisible = microscopeFocus != null;
            return microscopeFocus != null && microscopeFocus.CanSetFocusFromZStack(Adapters.CreateAdapter(TileLayer));
        }

        /// <summary>
        /// Runs on a thread-pool thread. Any exception is logged and shown in a dialog instead of
        /// escaping the worker.
        /// </summary>
        private void SetFocusOnThread(Rendario.Applications.Perseus.Base.Types.Length focus)
        {
            try
            {
                ((IMicroscopeFocus)application.ActiveMicroscopeManager).SetCurrentFocus(this, focus);
            }
            catch (Exception ex)
            {
                string message = "Failed to set microscope focus.";
                Log.Error(message, ex);
                DialogService.ShowUnexpectedError(message, ex, true);
            }
        }

        /// <summary>
        /// Navigation needs the service to allow it and at least two planes.
        /// </summary>
        public bool EditingEnabled
        {
            get { return zStackService.NavigationEnabled && ZIndexMax > ZIndexMin; }
        }

        public int MinRangeAvailability
        {
            get { return minRangeAvailability; }
        }

        /// <summary>
        /// Example: a first plane index of 0 and 12 planes give ZIndexMin 1 and ZIndexMax 12, a
        /// difference of 11, so this is true; 11 planes give a difference of 10 and false.
        /// </summary>
        public bool AccurateSliderActivated
        {
            get { return ZIndexMax - ZIndexMin >= MinRangeAvailability; }
        }

        public bool DepthLabelsVisible
        {
            get { return AccurateSliderActivated && IsDepthValid; }
        }

        /// <summary>
        /// Passes the zero-based field, so this is true only when the current plane lies inside the
        /// layer's plane range.
        /// </summary>
        public bool IsDepthValid
        {
            get { return GetDepthFromZIndex(zIndex) != null; }
        }

        /// <summary>
        /// With a layer shown, ZIndexMax minus ZIndexMin equals Planes minus one, so this is true
        /// for two or more planes.
        /// </summary>
        public bool MultiplePlanesVisible
        {
            get { return ZIndexMax > ZIndexMin; }
        }

        /// <summary>
        /// Combines the capability flag set by CanGotoPlaneCommandExecute with
        /// MultiplePlanesVisible. Only a change of the flag raises a notification.
        /// </summary>
        public bool IsGotoPlaneVisible
        {
            get { return isGotoPlaneVisible && MultiplePlanesVisible; }
            private set
            {
                if (isGotoPlaneVisible != value)
                {
                    isGotoPlaneVisible = value;
                    OnPropertyChanged("IsGotoPlaneVisible");
                }
            }
        }

        public IMapsCommand UseThisPlaneForDisplayCommand { get; }

        /// <summary>
        /// Planes below the layer's first plane index, including -1 when nothing is shown, are
        /// ignored.
        /// </summary>
        private void UseThisPlaneForDisplay()
        {
            if (TileLayer != null && zIndex >= TileLayer.FirstPlaneIndex)
            {
                TileLayer.DisplayPlane = zIndex;
            }
        }

        public IMapsCommand UseThisPlaneAsReferenceCommand { get; }

        /// <summary>
        /// Uses the same guard as the display-plane command: it needs a layer and a plane at or
        /// above FirstPlaneIndex.
        /// </summary>
        private void UseThisPlaneAsReference()
        {
            if (TileLayer != null && zIndex >= TileLayer.FirstPlaneIndex)
            {
                TileLayer.ReferencePlane = zIndex;
            }
        }

        public IMapsCommand ResetThisPlaneCommand { get; }

        public string ResetThisPlaneTooltip
        {
            get { return zStackService.ClearingTooltip; }
        }

        /// <summary>
        /// Asks for confirmation first, then refuses with a warning if the service has not
        /// activated reset. Loading is suspended while each plane the service lists is reset on the
        /// layer (deleting files when RemovalType is Delete) and cleared from every stack. Loading
        /// then resumes before the service is told and the grid is rebuilt.
        /// </summary>
        private void ResetThisPlane()
        {
            if (dialogService.ShowMessage("Clear plane", zStackService.ClearingQuestion, MessageDialog.ButtonPreset.YesNo, MessageDialog.DialogIcon.Question) != MessageDialog.Result.Yes)
            {
                return;
            }

            if (!zStackService.ResetPlaneActivated)
            {
                dialogService.ShowMessage("Cannot clear plane", zStackService.ClearingTooltip, MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Warning);
                return;
            }

            TileLayer layer = TileLayer;
            imageLoader.Suspend();

            foreach (int plane in zStackService.RelatedPlanes)
            {
                layer.ResetPlane(plane, zStackService.RemovalType == RemovalType.Delete, projectManager.CurrentProject);

                foreach (var imageStackViewModel in imageStacks)
                {
                    imageStackViewModel.ClearPlane(plane);
                }
            }

            imageLoader.Resume();
            zStackService.OnPlanesResetFinished(Adapters.CreateAdapter(TileLayer));
            RefreshImageStacks();
        }

        /// <summary>
        /// Clearing TileLayer stores the current plane in zIndexHistory before the service is set
        /// to no layer and its plane handlers are detached. Finished is raised before isOpen is
        /// reset.
        /// </summary>
        protected override void Close()
        {
            if (!isOpen)
            {
                return;
            }

            Log.Info("Z-Stack browser closing");
            parent.AlignmentInProgress = false;
            parent.TileAlignmentViewModel.ViewerViewModel.CurrentLayer = null;
            TileLayer = null;
            zStackService.ChangeLayerTo((Maps.Plugins.Interfaces.ITileLayer)null, -1);
            zStackService.PlaneUpdated -= zStackBrowserService_PlaneUpdated;
            zStackService.TileLayerChanged -= zStackBrowserService_TileLayerChanged;
            OnFinished();
            isOpen = false;
        }

        /// <summary>
        /// Switching layers saves the outgoing layer's plane and recomputes the focus bounds. It
        /// then selects a tile and a channel, and only after that subscribes to the new layer's
        /// events. Setting the same layer returns early.
        /// </summary>
        public TileLayer TileLayer
        {
            get { return tileLayer; }
            private set
            {
                if (tileLayer == value)
                {
                    return;
                }

                if (tileLayer != null)
                {
                    tileLayer.PropertyChanged -= TileLayer_PropertyChanged;
                    tileLayer.SelectedTilesChanged -= tileLayer_SelectedTilesChanged;
                    tileLayer.ChannelDefinitions.CollectionChanged -= ChannelDefinitions_CollectionChanged;
                    zIndexHistory[tileLayer.Guid] = zIndex;
                }

                stitchingData = null;
                tileLayer = value;

                if (tileLayer != null)
                {
                    Title = tileLayer.DisplayName;
                    // Gets the layer's stitching data from the project location;
                    // GetRelativePosition reads registrations from it.
                    stitchingData = stitchManager.GetStitchingDataStore(tileLayer, projectManager.CurrentProject.FileSystemLocation, true);
                    focusStep = tileLayer.PlaneSpacing;
                    MinFocusPlane = tileLayer.FirstPlaneDistance;

                    if (focusStep == null || MinFocusPlane == null)
                    {
                        MaxFocusPlane = null;
                        CurrentFocusPlane = null;
                    }
                    else
                    {
                        // Example: a first plane at 100 µm, a spacing of 2 µm and 51 planes give a
                        // maximum of 100 + 50 × 2 = 200 µm. The current plane adds (zIndex −
                        // FirstPlaneIndex) steps to the minimum.
                        MaxFocusPlane = MinFocusPlane + (double)(tileLayer.Planes - 1) * focusStep;
                        CurrentFocusPlane = MinFocusPlane + (double)(zIndex - TileLayer.FirstPlaneIndex) * focusStep;
                    }

                    // The selected tile comes before the channel, so the stacks the channel loads are
                    // on the plane asked for rather than reset to the first.
                    UpdateSelectedTile();

                    // Channels are copied into a read-only snapshot. Making the first one current
                    // switches the channel and rebuilds the stacks.
                    AvailableChannels = new List<ChannelDefinition>(tileLayer.ChannelDefinitions).AsReadOnly();
                    CurrentChannel = AvailableChannels.Count > 0 ? AvailableChannels[0] : null;
                }
                else
                {
                    CurrentChannel = null;
                    AvailableChannels = new List<ChannelDefinition>();
                }

                // For a null layer this clears SelectedTile. For a layer it repeats the choice
                // made above, and the SelectedTile setter ignores an unchanged tile.
                UpdateSelectedTile();

                if (tileLayer != null)
                {
                    tileLayer.SelectedTilesChanged += tileLayer_SelectedTilesChanged;
                    tileLayer.PropertyChanged += TileLayer_PropertyChanged;
                    tileLayer.ChannelDefinitions.CollectionChanged += ChannelDefinitions_CollectionChanged;
                }

                OnPropertyChanged("TileLayer");
            }
        }

        /// <summary>
        /// A Reset clears the channels. Any other change rebuilds the snapshot and keeps the
        /// current channel if it is still present; otherwise it falls back to the first channel, or
        /// null when none remain.
        /// </summary>
        private void ChannelDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                CurrentChannel = null;
                AvailableChannels = new List<ChannelDefinition>();
                return;
            }

            AvailableChannels = new List<ChannelDefinition>(TileLayer.ChannelDefinitions).AsReadOnly();

            if (!AvailableChannels.Contains(CurrentChannel))
            {
                CurrentChannel = AvailableChannels.Count > 0 ? AvailableChannels[0] : null;
            }
        }

        /// <summary>
        /// A change of plane count or first index alters the slider range and the stacks, so a
        /// rebuild is queued on the dispatcher.
        /// </summary>
        private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Planes" || e.PropertyName == "FirstPlaneIndex")
            {
                dispatcher.BeginInvoke(new Action(() => RefreshImageStacks()));
            }
        }

        private void tileLayer_SelectedTilesChanged(object sender, EventArgs args)
        {
            UpdateSelectedTile();
        }

        /// <summary>
        /// Uses the first selected tile. With none selected it takes the centre tile, choosing the
        /// left or upper of the two middle ones for even counts: 5 columns give column 2, 4 give
        /// column 1 and 1 gives 0. Tiles is indexed column first.
        /// </summary>
        private void UpdateSelectedTile()
        {
            if (TileLayer == null)
            {
                SelectedTile = null;
                return;
            }

            var selectedTiles = TileLayer.GetSelectedTiles();

            if (selectedTiles != null && selectedTiles.Count > 0)
            {
                SelectedTile = selectedTiles[0];
                return;
            }

            int centerColumn = (int)TileLayer.Columns / 2 - (1 - (int)TileLayer.Columns % 2);
            int centerRow = (int)TileLayer.Rows / 2 - (1 - (int)TileLayer.Rows % 2);
            SelectedTile = TileLayer.Tiles[centerColumn, centerRow];
        }

        /// <summary>
        /// A new tile recentres the grid, so the stacks are rebuilt before the change is notified.
        /// </summary>
        public TileData SelectedTile
        {
            get { return selectedTile; }
            private set
            {
                if (selectedTile != value)
                {
                    selectedTile = value;
                    RefreshImageStacks();
                    OnPropertyChanged("SelectedTile");
                }
            }
        }

        public ObservableCollection<ZStackImageViewModel> ImageStacks
        {
            get { return imageStacks; }
        }

        /// <summary>
        /// Matches the stack count to NumRows times NumColumns. With a layer and a tile, it clamps
        /// the plane, loads each cell's tile and lays the cells out; without them it clears every
        /// stack and resets the plane to -1. Both paths raise ImageStacksRefreshed and the range
        /// properties.
        /// </summary>
        private void RefreshImageStacks()
        {
            int stackCount = BrowserSettings.NumRows * BrowserSettings.NumColumns;

            if (stackCount > imageStacks.Count)
            {
                int toAdd = stackCount - imageStacks.Count;
                for (int i = 0; i < toAdd; i++)
                {
                    imageStacks.Add(new ZStackImageViewModel(this, imageLoader));
                }
            }
            else if (stackCount < imageStacks.Count)
            {
                // Trims from the end, disposing each stack it removes.
                for (int i = imageStacks.Count - 1; i >= stackCount; i--)
                {
                    imageStacks[i].Dispose();
                    imageStacks.RemoveAt(i);
                }
            }

            if (TileLayer != null && SelectedTile != null)
            {
                // The public bounds are one-based: a first index of 0 and 20 planes give ZIndexMin
                // 1 and ZIndexMax 20, so the field range is 0 to 19.
                ZIndexMax = TileLayer.FirstPlaneIndex + TileLayer.Planes;
                ZIndexMin = TileLayer.FirstPlaneIndex + 1;

                // Clamps the field directly, without asking the service. A one-based ZIndex above
                // 20 sets zIndex to 19, and one below 1 sets it to 0.
                if (ZIndex > ZIndexMax)
                {
                    zIndex = ZIndexMax - 1;
                }
                else if (ZIndex < ZIndexMin)
                {
                    zIndex = ZIndexMin - 1;
                }

                string tilesLocation = TileLayer.GetTilesLocation(projectManager.CurrentProject.FileSystemLocation);
                // Every cell gets the layer's scan resolution as its size.
                SizeF tileSize = new SizeF(TileLayer.ScanResolution.Width, (float)TileLayer.ScanResolution.Height);

                for (int i = 0; i < imageStacks.Count; i++)
                {
                    int row, column;
                    // Cells whose tile would fall outside the layer are cleared. PixelDepth ends
                    // up with the value of the last cell that was loaded.
                    if (CalculateTileRowAndColForStackIndex(i, out row, out column))
                    {
                        imageStacks[i].Set(TileLayer, column, row, tilesLocation, zIndex);
                        imageStacks[i].Size = tileSize;
                        PixelDepth = imageStacks[i].PixelDepth;
                    }
                    else
                    {
                        imageStacks[i].Clear();
                    }
                }

                int selectedStackIndex;
                // The layout is a breadth-first walk from the selected cell. That cell's top-left
                // corner is offset by half a tile, so its centre sits at the origin.
                if (CalculateStackIndexForTileRowAndCol(SelectedTile.Row, SelectedTile.Column, out selectedStackIndex))
                {
                    var directions = new List<AdjacentPosition>
                    {
                        AdjacentPosition.Left,
                        AdjacentPosition.Top,
                        AdjacentPosition.Right,
                        AdjacentPosition.Bottom
                    };
                    // For example, a 2048 × 1536 tile puts the selected cell at (−1024, −768).
                    SizeF offset = new SizeF(-tileSize.Width / 2f, -tileSize.Height / 2f);
                    imageStacks[selectedStackIndex].Position = new PointF(0f, 0f) + offset;

                    var placedStacks = new List<int>();
                    placedStacks.Add(selectedStackIndex);

                    // placedStacks grows inside the loop and serves as the queue. Each neighbour
                    // is placed once, relative to the first placed cell that reaches it, using
                    // only the four edge directions.
                    for (int i = 0; i < placedStacks.Count; i++)
                    {
                        int stackIndex = placedStacks[i];
                        PointF stackPosition = imageStacks[stackIndex].Position;
                        int row, column;
                        CalculateTileRowAndColForStackIndex(stackIndex, out row, out column);

                        foreach (AdjacentPosition direction in directions)
                        {
                            int neighborStackIndex;
                            if (CalculateNeighborStackIndex(stackIndex, direction, out neighborStackIndex) && !placedStacks.Contains(neighborStackIndex))
                            {
                                PointF relativePosition = GetRelativePosition(direction, column, row);
                                imageStacks[neighborStackIndex].Position = new PointF(stackPosition.X + relativePosition.X, stackPosition.Y + relativePosition.Y);
                                placedStacks.Add(neighborStackIndex);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (var imageStackViewModel in imageStacks)
                {
                    imageStackViewModel.Clear();
                }

                zIndex = -1;
                ZIndexMax = zindexMaximum;
                ZIndexMin = zindexMinimum;
            }

            OnImageStackRefreshed();
            RefreshValues();
        }

        /// <summary>
        /// The neighbour must lie inside both the layer and the visible grid; otherwise the result
        /// is -1 and false.
        /// </summary>
        private bool CalculateNeighborStackIndex(int stackIndex, AdjacentPosition direction, out int outNeighborStackIndex)
        {
            int row, column;
            if (CalculateTileRowAndColForStackIndex(stackIndex, out row, out column))
            {
                int dX, dY;
                GetMoveTo(direction, out dX, out dY);
                column += dX;
                row += dY;

                if (column >= 0 && column < TileLayer.Columns && row >= 0 && row < TileLayer.Rows)
                {
                    return CalculateStackIndexForTileRowAndCol(row, column, out outNeighborStackIndex);
                }
            }

            outNeighborStackIndex = -1;
            return false;
        }

        /// <summary>
        /// Produces a row-major index: with 3 columns, grid row 1 and column 2 give 5.
        /// </summary>
        private bool CalculateStackIndexForTileRowAndCol(int row, int column, out int outStackIndex)
        {
            int stackRow, stackColumn;
            if (CalculateStackGridPosForTileRowAndCol(row, column, out stackRow, out stackColumn))
            {
                outStackIndex = stackRow * BrowserSettings.NumColumns + stackColumn;
                return true;
            }

            outStackIndex = -1;
            return false;
        }

        /// <summary>
        /// The selected tile sits at grid cell ((NumRows − 1) / 2, (NumColumns − 1) / 2) using
        /// integer division. With 3 rows and selected row 10, tile row 9 maps to grid row 0. With 4
        /// rows the selected tile lands in grid row 1, with one row above it and two below.
        /// </summary>
        private bool CalculateStackGridPosForTileRowAndCol(int row, int column, out int outStackRow, out int outStackColumn)
        {
            int stackRow = row - SelectedTile.Row + (BrowserSettings.NumRows - 1) / 2;
            int stackColumn = column - SelectedTile.Column + (BrowserSettings.NumColumns - 1) / 2;

            if (stackRow >= 0 && stackRow < BrowserSettings.NumRows && stackColumn >= 0 && stackColumn < BrowserSettings.NumColumns)
            {
                outStackColumn = stackColumn;
                outStackRow = stackRow;
                return true;
            }

            outStackRow = -1;
            outStackColumn = -1;
            return false;
        }

        /// <summary>
        /// Reverses the index mapping: index 5 with 3 columns gives grid row 1 and column 2.
        /// </summary>
        private bool CalculateTileRowAndColForStackIndex(int stackIndex, out int outRow, out int outColumn)
        {
            int stackRow = stackIndex / BrowserSettings.NumColumns;
            int stackColumn = stackIndex - stackRow * BrowserSettings.NumColumns;
            return CalculateTileRowAndColForStackGridPos(stackRow, stackColumn, out outRow, out outColumn);
        }

        /// <summary>
        /// Reverses CalculateStackGridPosForTileRowAndCol. Grid cells that map outside the layer
        /// return false and -1.
        /// </summary>
        private bool CalculateTileRowAndColForStackGridPos(int stackRow, int stackColumn, out int outRow, out int outColumn)
        {
            int row = stackRow + SelectedTile.Row - (BrowserSettings.NumRows - 1) / 2;
            int column = stackColumn + SelectedTile.Column - (BrowserSettings.NumColumns - 1) / 2;

            if (row >= 0 && row < TileLayer.Rows && column >= 0 && column < TileLayer.Columns)
            {
                outRow = row;
                outColumn = column;
                return true;
            }

            outRow = -1;
            outColumn = -1;
            return false;
        }

        /// <summary>
        /// Raises every property that depends on the plane or the range, so bindings re-read them
        /// together.
        /// </summary>
        public void RefreshValues()
        {
            OnPropertyChanged("ZIndexMin");
            OnPropertyChanged("ZIndexMax");
            OnPropertyChanged("ZIndex");
            OnPropertyChanged("IsDepthValid");
            OnPropertyChanged("SpinnableZIndex");
            OnPropertyChanged("EditingEnabled");
            OnPropertyChanged("AccurateSliderActivated");
            OnPropertyChanged("DepthLabelsVisible");
            OnPropertyChanged("MultiplePlanesVisible");
        }

        /// <summary>
        /// Returns null when there is no layer or when the zero-based index lies outside
        /// FirstPlaneIndex to FirstPlaneIndex + Planes − 1.
        /// </summary>
        public Length GetDepthFromZIndex(int zIndex)
        {
            if (TileLayer == null || zIndex < TileLayer.FirstPlaneIndex || zIndex >= TileLayer.FirstPlaneIndex + TileLayer.Planes)
            {
                return null;
            }

            return DeterminePlaneInfo(zIndex).Item1;
        }

        /// <summary>
        /// Scans the one-based range from ZIndexMin to ZIndexMax, reading each plane at index i −
        /// 1. An exact depth match, within the helper's default tolerance, is chosen at once, and
        /// ties in the comparison below favour the later plane. The result is applied through
        /// ZIndex, so the service performs the move.
        /// </summary>
        public void SetZIndexFromDepth(Length depth)
        {
            if (TileLayer == null)
            {
                return;
            }

            int closestIndex = ZIndexMin;
            double closestDistance = Math.Abs(TileLayer.GetPlaneInfo(ZIndexMin - 1).PlaneDepth.Meters - depth.GetValue(LinearUnit.Meters));

            for (int i = ZIndexMin; i <= ZIndexMax; i++)
            {
                IPlaneInfo planeInfo = TileLayer.GetPlaneInfo(i - 1);

                if (Maps.Common.Types.Decimal.DoubleEqualsWithDelta(depth.GetValue(LinearUnit.Meters), planeInfo.PlaneDepth.Meters, null))
                {
                    ZIndex = i;
                    return;
                }

                double distance = Math.Min(closestIndex, Math.Abs(planeInfo.PlaneDepth.Meters - depth.GetValue(LinearUnit.Meters)));

                if (distance <= closestDistance)
                {
                    closestDistance = distance;
                    closestIndex = i;
                }
            }

            ZIndex = closestIndex;
        }

        /// <summary>
        /// Raised at the end of every RefreshImageStacks, after the stacks are positioned.
        /// </summary>
        public event EventHandler ImageStacksRefreshed;

        private void OnImageStackRefreshed()
        {
            ImageStacksRefreshed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Updates the depth and label for the current plane, then moves every stack to it.
        /// </summary>
        private void RefreshStacks()
        {
            if (TileLayer != null)
            {
                Tuple<Length, string> planeInfo = DeterminePlaneInfo(zIndex);
                CurrentFocusPlane = planeInfo.Item1;
                PlaneLabel = planeInfo.Item2;
            }

            foreach (var imageStackViewModel in imageStacks)
            {
                imageStackViewModel.PlaneIndex = zIndex;
            }
        }

        /// <summary>
        /// Uses screen-style offsets: rows grow downward, so Top is dY −1 and Bottom is dY +1.
        /// Unknown positions give no move.
        /// </summary>
        private void GetMoveTo(AdjacentPosition position, out int dX, out int dY)
        {
            switch (position)
            {
                case AdjacentPosition.Bottom:
                    dX = 0;
                    dY = 1;
                    break;
                case AdjacentPosition.BottomLeft:
                    dX = -1;
                    dY = 1;
                    break;
                case AdjacentPosition.BottomRight:
                    dX = 1;
                    dY = 1;
                    break;
                case AdjacentPosition.Left:
                    dX = -1;
                    dY = 0;
                    break;
                case AdjacentPosition.Right:
                    dX = 1;
                    dY = 0;
                    break;
                case AdjacentPosition.Top:
                    dX = 0;
                    dY = -1;
                    break;
                case AdjacentPosition.TopLeft:
                    dX = -1;
                    dY = -1;
                    break;
                case AdjacentPosition.TopRight:
                    dX = 1;
                    dY = -1;
                    break;
                default:
                    dX = 0;
                    dY = 0;
                    break;
            }
        }

        /// <summary>
        /// Tries each registration path from DecomposeToPaths and returns the first one that is
        /// fully registered. Failing that, it steps by the tile size less the overlap; for example,
        /// 2048 pixels at 10% overlap gives 1843.2 per column.
        /// </summary>
        private PointF GetRelativePosition(AdjacentPosition position, int refColumn, int refRow)
        {
            IList<AdjacentPositionsPath> paths = DecomposeToPaths(position);
            PointF relativePosition = PointF.Empty;

            foreach (var path in paths)
            {
                if (path.EvaluateRelativePosition(stitchingData, refColumn, refRow, ref relativePosition))
                {
                    return relativePosition;
                }
            }

            float stepX = (float)(TileLayer.ScanResolution.Width * (1d - TileLayer.OverlapHorizontal.RawValue / 100d));
            float stepY = (float)(TileLayer.ScanResolution.Height * (1d - TileLayer.OverlapVertical.RawValue / 100d));
            int dX, dY;
            GetMoveTo(position, out dX, out dY);
            return new PointF(dX * stepX, dY * stepY);
        }

        /// <summary>
        /// An edge direction gives one single-step path. A diagonal gives two two-step paths, one
        /// in each order, and the first is tried first.
        /// </summary>
        private IList<AdjacentPositionsPath> DecomposeToPaths(AdjacentPosition adjPos)
        {
            IList<AdjacentPositionsPath> paths = new List<AdjacentPositionsPath>();

            switch (adjPos)
            {
                case AdjacentPosition.Left:
                case AdjacentPosition.Right:
                case AdjacentPosition.Top:
                case AdjacentPosition.Bottom:
                    paths.Add(new AdjacentPositionsPath(adjPos));
                    break;
                case AdjacentPosition.BottomLeft:
                    paths.Add(new AdjacentPositionsPath(AdjacentPosition.Bottom, AdjacentPosition.Left));
                    paths.Add(new AdjacentPositionsPath(AdjacentPosition.Left, AdjacentPosition.Bottom));
                    break;
                case AdjacentPosition.BottomRight:
                    paths.Add(new AdjacentPositionsPath(AdjacentPosition.Bottom, AdjacentPosition.Right));
                    paths.Add(new AdjacentPositionsPath(AdjacentPosition.Right, AdjacentPosition.Bottom));
                    break;
                case AdjacentPosition.TopLeft:
                    paths.Add(new AdjacentPositionsPath(AdjacentPosition.Top, AdjacentPosition.Left));
                    paths.Add(new AdjacentPositionsPath(AdjacentPosition.Left, AdjacentPosition.Top));
                    break;
                case AdjacentPosition.TopRight:
                    paths.Add(new AdjacentPositionsPath(AdjacentPosition.Top, AdjacentPosition.Right));
                    paths.Add(new AdjacentPositionsPath(AdjacentPosition.Right, AdjacentPosition.Top));
                    break;
            }

            return paths;
        }

        /// <summary>
        /// Returns the depth and label for a zero-based plane. It returns a pair of nulls when
        /// there is no layer, the index is negative or the layer has no info for that plane. An
        /// empty label falls back to the depth formatted with up to four decimals.
        /// </summary>
        private Tuple<Length, string> DeterminePlaneInfo(int planeZIndex)
        {
            if (TileLayer != null && planeZIndex >= 0)
            {
                IPlaneInfo planeInfo = null;
                if (TileLayer.GetPlaneInfo(planeZIndex, ref planeInfo))
                {
                    Length depth = PluginTypeConversions.ToRendarioType(planeInfo.PlaneDepth);
                    string label = string.IsNullOrEmpty(planeInfo.Label) ? depth.ToString("0.####") : planeInfo.Label;
                    return new Tuple<Length, string>(depth, label);
                }
            }

            return new Tuple<Length, string>(null, null);
        }

        public int PixelDepth
        {
            get { return pixelDepth; }
            set
            {
                if (pixelDepth != value)
                {
                    pixelDepth = value;
                    OnPropertyChanged("PixelDepth");
                }
            }
        }

        /// <summary>
        /// Brightness, contrast and both gamma values notify only when a change exceeds 1e-14, so
        /// rounding noise raises no event.
        /// </summary>
        public double Brightness
        {
            get { return brightness; }
            set
            {
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, brightness, 1e-14))
                {
                    brightness = value;
                    OnPropertyChanged("Brightness");
                }
            }
        }

        public double Contrast
        {
            get { return contrast; }
            set
            {
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, contrast, 1e-14))
                {
                    contrast = value;
                    OnPropertyChanged("Contrast");
                }
            }
        }

        public double Gamma
        {
            get { return gamma; }
            set
            {
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, gamma, 1e-14))
                {
                    gamma = value;
                    OnPropertyChanged("Gamma");
                }
            }
        }

        public double DefaultGamma
        {
            get { return defaultGamma; }
            set
            {
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, defaultGamma, 1e-14))
                {
                    defaultGamma = value;
                    OnPropertyChanged("DefaultGamma");
                }
            }
        }

        public string PlaneText
        {
            get { return zStackService.PlaneText; }
        }

        /// <summary>
        /// Reads as the field plus one. Setting it does not change the field: it asks the service
        /// for the plane, always searching forward. The field follows when the service raises
        /// PlaneUpdated, which is only handled while the browser is open.
        /// </summary>
        public int ZIndex
        {
            get { return zIndex + 1; }
            set
            {
                if (zIndex != value - 1)
                {
                    zStackService.ChangePlaneTo(value - 1, SearchWay.Forward);
                    OnPropertyChanged("PlaneStatus");
                }
            }
        }

        /// <summary>
        /// Equals the plane count minus one when a layer is shown.
        /// </summary>
        public double MaxRange
        {
            get { return ZIndexMax - ZIndexMin; }
        }

        public double MinRange
        {
            get { return GetMinRange(); }
        }

        /// <summary>
        /// Takes the zero-based plane from the service, re-raises the dependent properties and
        /// moves the stacks.
        /// </summary>
        private void zStackBrowserService_PlaneUpdated(object sender, EventArgs e)
        {
            zIndex = zStackService.Plane;
            OnPropertyChanged("ZIndex");
            OnPropertyChanged("IsDepthValid");
            OnPropertyChanged("SpinnableZIndex");
            OnPropertyChanged("PlaneText");
            OnPropertyChanged("EditingEnabled");
            OnPropertyChanged("AccurateSliderActivated");
            OnPropertyChanged("DepthLabelsVisible");
            OnPropertyChanged("MultiplePlanesVisible");
            OnPropertyChanged("ResetThisPlaneTooltip");
            RefreshStacks();
        }

        /// <summary>
        /// Accepts the new plane only when it lies inside the new layer's range; otherwise the
        /// current plane and the stacks stay as they are.
        /// </summary>
        private void zStackBrowserService_TileLayerChanged(object sender, ZStackTileLayerChangedEventArgs e)
        {
            if (e.NewLayer != null &&
                e.NewPlaneIndex >= e.NewLayer.FirstPlaneIndex &&
                e.NewPlaneIndex < e.NewLayer.FirstPlaneIndex + e.NewLayer.Planes)
            {
                zIndex = e.NewPlaneIndex;
                OnPropertyChanged("ZIndex");
                OnPropertyChanged("SpinnableZIndex");
                OnPropertyChanged("PlaneText");
                OnPropertyChanged("EditingEnabled");
                OnPropertyChanged("AccurateSliderActivated");
                OnPropertyChanged("DepthLabelsVisible");
                OnPropertyChanged("MultiplePlanesVisible");
                RefreshStacks();
            }
        }

        private void zStackBrowserService_ResetPlaneChanged(object sender, ZStackResetPlaneChangedEventArgs e)
        {
            OnPropertyChanged("ResetThisPlaneEnabled");
        }

        private void ZStackService_ClearingTooltipChanged(object sender, string newTooltip)
        {
            OnPropertyChanged("ResetThisPlaneTooltip");
        }

        /// <summary>
        /// Values outside ZIndexMin to ZIndexMax are ignored. The search direction follows the
        /// step: with the field at 4 (shown as 5), setting 7 gives index 6 and a forward search,
        /// while setting 3 gives index 2 and a backward search.
        /// </summary>
        public int SpinnableZIndex
        {
            get { return zIndex + 1; }
            set
            {
                if (value < ZIndexMin || value > ZIndexMax)
                {
                    return;
                }

                int newIndex = value - 1;

                if (newIndex != zIndex)
                {
                    if (newIndex > zIndex)
                    {
                        zStackService.ChangePlaneTo(newIndex, SearchWay.Forward);
                        return;
                    }

                    zStackService.ChangePlaneTo(newIndex, SearchWay.Backward);
                }
            }
        }

        /// <summary>
        /// Returns the default PlaneStatus when the service has no provider.
        /// </summary>
        public PlaneStatus PlaneStatus
        {
            get { return zStackService.PlaneStatusProvider?.GetPlaneStatus() ?? default(PlaneStatus); }
        }

        /// <summary>
        /// Never enabled in the offline viewer, and otherwise follows the service's reset
        /// activation.
        /// </summary>
        public bool ResetThisPlaneEnabled
        {
            get { return !application.PerseusApplicationInfo.IsOfflineViewer && zStackService.ResetPlaneActivated; }
        }

        public bool SetForDisplayEnabled
        {
            get { return !application.PerseusApplicationInfo.IsOfflineViewer; }
        }

        public bool SetForStitchingEnabled
        {
            get { return !application.PerseusApplicationInfo.IsOfflineViewer; }
        }

        /// <summary>
        /// Stitching needs editing outside the offline viewer, a tile layer manager that supports
        /// stitching for this layer, and more than one plane.
        /// </summary>
        public bool StitchingEnabled
        {
            get
            {
                if (!SetForStitchingEnabled)
                {
                    return false;
                }

                ITileLayerManager tileLayerManager = application.PluginContainer.GetTileLayerManager(TileLayer);

                if (tileLayerManager == null || !tileLayerManager.IsStitchingSupported(Adapters.CreateAdapter(TileLayer)))
                {
                    return false;
                }

                return MultiplePlanesVisible;
            }
        }

        /// <summary>
        /// Stores the value minus one. If the shown plane now lies below the minimum, it is moved
        /// up through SpinnableZIndex, which asks the service. The minimum depth and label are then
        /// read from the plane info.
        /// </summary>
        public int ZIndexMin
        {
            get { return zIndexMin + 1; }
            private set
            {
                if (zIndexMin != value - 1)
                {
                    zIndexMin = value - 1;

                    if (SpinnableZIndex < ZIndexMin)
                    {
                        SpinnableZIndex = ZIndexMin;
                    }

                    Tuple<Length, string> planeInfo = DeterminePlaneInfo(zIndexMin);
                    MinFocusPlane = planeInfo.Item1;
                    MinFocusPlaneLabel = planeInfo.Item2;
                    OnPropertyChanged("MaxRange");
                    OnPropertyChanged("MinRange");
                    OnPropertyChanged("ZIndexMin");
                    OnPropertyChanged("MinRangeAvailability");
                }
            }
        }

        /// <summary>
        /// Mirrors the ZIndexMin setter: a shown plane above the new maximum is moved down through
        /// SpinnableZIndex, and the maximum depth and label come from the last plane's info.
        /// </summary>
        public int ZIndexMax
        {
            get { return zIndexMax + 1; }
            private set
            {
                if (zIndexMax != value - 1)
                {
                    zIndexMax = value - 1;

                    if (SpinnableZIndex > ZIndexMax)
                    {
                        SpinnableZIndex = ZIndexMax;
                    }

                    Tuple<Length, string> planeInfo = DeterminePlaneInfo(zIndexMax);
                    MaxFocusPlane = planeInfo.Item1;
                    MaxFocusPlaneLabel = planeInfo.Item2;
                    OnPropertyChanged("MaxRange");
                    OnPropertyChanged("MinRange");
                    OnPropertyChanged("ZIndexMax");
                    OnPropertyChanged("MinRangeAvailability");
                }
            }
        }

        public string PlaneLabel
        {
            get { return planeLabel; }
            set
            {
                if (planeLabel != value)
                {
                    planeLabel = value;
                    OnPropertyChanged("PlaneLabel");
                }
            }
        }

        public Length CurrentFocusPlane
        {
            get { return currentFocusPlane; }
            set
            {
                if (currentFocusPlane != value)
                {
                    currentFocusPlane = value;
                    OnPropertyChanged("CurrentFocusPlane");
                }
            }
        }

        public Length MaxFocusPlane
        {
            get { return maxFocusPlane; }
            set
            {
                if (maxFocusPlane != value)
                {
                    maxFocusPlane = value;
                    OnPropertyChanged("MaxFocusPlane");
                }
            }
        }

        public string MaxFocusPlaneLabel
        {
            get { return maxFocusPlaneLabel; }
            set
            {
                if (maxFocusPlaneLabel != value)
                {
                    maxFocusPlaneLabel = value;
                    OnPropertyChanged("MaxFocusPlaneLabel");
                }
            }
        }

        public Length MinFocusPlane
        {
            get { return minFocusPlane; }
            set
            {
                if (minFocusPlane != value)
                {
                    minFocusPlane = value;
                    OnPropertyChanged("MinFocusPlane");
                }
            }
        }

        public string MinFocusPlaneLabel
        {
            get { return minFocusPlaneLabel; }
            set
            {
                if (minFocusPlaneLabel != value)
                {
                    minFocusPlaneLabel = value;
                    OnPropertyChanged("MinFocusPlaneLabel");
                }
            }
        }

        public double GrayMinFloat
        {
            get { return grayMinFloat; }
            set
            {
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, grayMinFloat, 1e-14))
                {
                    grayMinFloat = value;
                    OnPropertyChanged("GrayMinFloat");
                }
            }
        }

        public double GrayMaxFloat
        {
            get { return grayMaxFloat; }
            set
            {
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, grayMaxFloat, 1e-14))
                {
                    grayMaxFloat = value;
                    OnPropertyChanged("GrayMaxFloat");
                }
            }
        }

        protected override void Apply()
        {
        }

        /// <summary>
        /// Keeps a normalized copy: with RangeMin 0, RangeMax 255 and GrayMax 51, the float is 0.2.
        /// </summary>
        public override double GrayMax
        {
            get { return base.GrayMax; }
            set
            {
                base.GrayMax = value;
                GrayMaxFloat = (GrayMax - RangeMin) / (RangeMax - RangeMin);
            }
        }

        /// <summary>
        /// Applies the same normalization to the lower bound: a range of 0 to 255 with GrayMin 102
        /// gives 0.4.
        /// </summary>
        public override double GrayMin
        {
            get { return base.GrayMin; }
            set
            {
                base.GrayMin = value;
                GrayMinFloat = (GrayMin - RangeMin) / (RangeMax - RangeMin);
            }
        }

        public IMapsCommand StepPlaneUpCommand { get; }

        /// <summary>
        /// Steps through SpinnableZIndex, so moves stay within bounds and search forward. At
        /// ZIndexMax nothing happens.
        /// </summary>
        private void StepPlaneUp()
        {
            if (ZIndex < ZIndexMax)
            {
                SpinnableZIndex++;
            }
        }

        public IMapsCommand StepPlaneDownCommand { get; }

        /// <summary>
        /// The backward counterpart of StepPlaneUp; it has no effect at ZIndexMin.
        /// </summary>
        private void StepPlaneDown()
        {
            if (ZIndex > ZIndexMin)
            {
                SpinnableZIndex--;
            }
        }

        public IList<ChannelDefinition> AvailableChannels
        {
            get { return availableChannels; }
            set
            {
                if (availableChannels != value)
                {
                    availableChannels = value;
                    OnPropertyChanged("AvailableChannels");
                }
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription to the new channel, then SwitchChannel applies
        /// it. Assigning the same channel is ignored.
        /// </summary>
        public ChannelDefinition CurrentChannel
        {
            get { return currentChannel; }
            set
            {
                if (currentChannel != value)
                {
                    if (currentChannel != null)
                    {
                        currentChannel.PropertyChanged -= CurrentChannel_PropertyChanged;
                    }

                    currentChannel = value;

                    if (currentChannel != null)
                    {
                        currentChannel.PropertyChanged += CurrentChannel_PropertyChanged;
                    }

                    OnPropertyChanged("CurrentChannel");
                    SwitchChannel();
                }
            }
        }

        /// <summary>
        /// While the browser is open, it follows Gamma edits on the current channel and ignores
        /// every other property.
        /// </summary>
        private void CurrentChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!isOpen)
            {
                return;
            }

            if (e.PropertyName == "Gamma")
            {
                Gamma = CurrentChannel.Gamma;
            }
        }

        /// <summary>
        /// Runs the base Setup for the channel and copies its gamma as both the current and the
        /// default value. It then sets each stack to the channel's position in the layer's
        /// definitions and rebuilds the grid. With a null channel only Setup and the rebuild run.
        /// </summary>
        private void SwitchChannel()
        {
            Setup(CurrentChannel);

            if (CurrentChannel != null)
            {
                Gamma = CurrentChannel.Gamma;
                DefaultGamma = Gamma;

                foreach (var imageStackViewModel in imageStacks)
                {
                    // IndexOf gives -1 when the channel is not among the layer's definitions.
                    imageStackViewModel.CurrentChannelIndex = TileLayer.ChannelDefinitions.IndexOf(CurrentChannel);
                }
            }

            RefreshImageStacks();
        }

        public string GetCurrentLayerName()
        {
            return CurrentLayer?.DisplayName;
        }

        /// <summary>
        /// Raised by Close once the service has been released.
        /// </summary>
        public event EventHandler Finished;

        protected void OnFinished()
        {
            Finished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Setting CurrentLayer to null detaches the layer handlers and may close the browser.
        /// Every service, watcher and project subscription is then removed, the stacks are disposed
        /// before the loader they share, and the loader reference is dropped.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                CurrentLayer = null;
                projectWatcher.TileDeleted -= ProjectWatcher_TileDeleted;
                projectWatcher.TileImageChanged -= ProjectWatcher_TileImageChanged;
                projectWatcher.TileImageRenamed -= ProjectWatcher_TileImageRenamed;
                projectWatcher.TileLayerReset -= ProjectWatcher_TileLayerReset;

                if (planeStatusProvider != null)
                {
                    planeStatusProvider.StatusUpdated -= PlaneStatusProvider_StatusUpdated;
                }

                zStackService.SettingsChanged -= ZStackService_SettingsChanged;
                zStackService.OpenZStackRequested -= ZStackService_OpenZStackRequested;
                zStackService.ResetPlaneChanged -= zStackBrowserService_ResetPlaneChanged;
                zStackService.ClearingTooltipChanged -= ZStackService_ClearingTooltipChanged;
                zStackService.PlanesNavigationAbilityRequested -= ZStackService_PlanesNavigationAbilityRequested;
                zStackService.PlaneStatusProviderChanged -= ZStackService_PlaneStatusProviderChanged;
                projectManager.CurrentProjectChanging -= ProjectManager_CurrentProjectChanging;

                foreach (var imageStackViewModel in imageStacks)
                {
                    imageStackViewModel.Dispose();
                }

                imageLoader.Dispose();
                imageLoader = null;
            }

            base.OnDispose(disposing);
        }

        /// <summary>
        /// A chain of one or two neighbour steps whose registration offsets are summed to place one
        /// tile relative to another.
        /// </summary>
        private class AdjacentPositionsPath
        {
            private readonly List<AdjacentPosition> path = new List<AdjacentPosition>();

            public AdjacentPositionsPath()
            {
            }

            public AdjacentPositionsPath(AdjacentPosition pos)
            {
                path.Add(pos);
            }

            public AdjacentPositionsPath(AdjacentPosition pos1, AdjacentPosition pos2)
            {
                path.Add(pos1);
                path.Add(pos2);
            }

            /// <summary>
            /// Holds the store's SyncObject while reading. Each step's registration is looked up
            /// from the reference tile, and any missing or invalid step returns false with
            /// relativePosition left unchanged.
            /// </summary>
            public bool EvaluateRelativePosition(StitchingDataStore stitchingData, int refColumn, int refRow, ref PointF relativePosition)
            {
                lock (stitchingData.SyncObject)
                {
                    PointF position = new PointF(0f, 0f);

                    foreach (AdjacentPosition step in path)
                    {
                        TileRegistration registration = GetRegistration(stitchingData, refColumn, refRow, step);

                        if (registration == null || !registration.IsValid)
                        {
                            return false;
                        }

                        position.X = position.X + registration.RelativePosition.X;
                        position.Y = position.Y + registration.RelativePosition.Y;
                    }

                    relativePosition = position;
                    return true;
                }
            }

            /// <summary>
            /// TileSet is indexed row first, unlike TileLayer.Tiles. Returns null when the tile, or
            /// a registration in that direction, is missing; otherwise it returns the inverse of
            /// the stored registration.
            /// </summary>
            private TileRegistration GetRegistration(StitchingDataStore stitchingData, int column, int row, AdjacentPosition position)
            {
                if (!stitchingData.TileSet.HasTile(row, column))
                {
                    return null;
                }

                Rendario.Stitching.Types.Tile tile = stitchingData.TileSet.Tiles[row, column];

                if (tile == null || !stitchingData.Registrations.ContainsRegistration(tile, position))
                {
                    return null;
                }

                return stitchingData.Registrations.GetRegistration(position, tile).Inverse;
            }
        }
    }
}
