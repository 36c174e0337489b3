/*
 * Builds and maintains the property tabs shown for the selected layer. Setting CurrentLayer, an
 * analytics provider or status change, or a MainTabControlViewModelStatusChanged message triggers
 * UpdateTabContents, which rebuilds the tab collection. The rebuild keeps the Overview tab last
 * and adds the Visualization tab when it is visible. It also adds plugin edit controls for tile
 * layers and core tabs from a lookup keyed by layer type, which the constructor builds. Afterwards
 * it restores the previous selection by header, or selects the first tab, and assigns automation
 * ids to the tabs. Handlers on the analytics provider are re-attached when the provider is set and
 * removed on dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels.Messaging;
using Maps.UI.ViewModels.LayerControlViewModels;
using GridSquaresLayer = Rendario.Applications.Perseus.Project.GridSquaresLayer;
using TileLayer = Rendario.Applications.Perseus.Project.TileLayer;
using Maps.UI.ViewModels.Messages;

namespace Maps.UI.ViewModels
{
    /// <summary>
    ///     Contains the logic for changing tab contents depending on the selected layer
    /// </summary>
    public class MainTabControlViewModel : ViewModelBase,
        IHandle<TileLayerVMUpdated>,
        IHandle<MainTabControlViewModelStatusChanged>
    {
        private static readonly Guid offlineGuid;

        private readonly IUIPluginContainer uiPluginContainer;
        private readonly IDispatcherService dispatcherService;
        private readonly IAnalyticsService analyticsService;

        /// <summary>
        /// Recreated on every rebuild; holds the visible plugin edit controls for the current tile
        /// layer, sorted by Position.
        /// </summary>
        private List<PluginLayerEditControlViewModel> listLayerControls;

        /// <summary>
        /// These two tab items are created once and reused across rebuilds, unlike layer tabs,
        /// which are recreated each time.
        /// </summary>
        private MainTabControlTabItemViewModel multiChannelCorrelationTabItem;
        private MainTabControlTabItemViewModel overviewViewerTabItem;

        private ILayer currentLayer;
        private TileLayerViewModel currentTileLayerVM;
        /// <summary>
        /// Resolved from the service container on every access rather than cached.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        public ILayer CurrentLayer
        {
            get => currentLayer;
            set
            {
                if (currentLayer != value)
                {
                    var potentiallyHidden = value;
                    // Walks up from a layer hidden in the tree view to its nearest visible
                    // ancestor. If that ancestor is already the current layer, the selection
                    // counts as unchanged and no rebuild happens. For example, selecting a hidden
                    // child of the current layer L leaves the tabs as they are.
                    while (potentiallyHidden != null && potentiallyHidden.HiddenInTreeview)
                    {
                        potentiallyHidden = projectService.CurrentProject.FindParentLayer(potentiallyHidden);
                    }

                    if (potentiallyHidden != currentLayer)
                    {
                        // Only a change from no layer to a layer selects the first tab; any later
                        // change tries to keep the previously selected tab.
                        var firstUpdate = currentLayer == null;

                        // Stores the selected layer itself, not the visible ancestor found above.
                        currentLayer = value;

                        OnPropertyChanged("CurrentLayer");

                        UpdateTabContents(firstUpdate);
                    }
                }
            }
        }

        public TileLayerViewModel CurrentTileLayerVM
        {
            get => currentTileLayerVM;
            set
            {
                // No equality check, so every assignment raises a change, even when the value is
                // the same.
                currentTileLayerVM = value;
                OnPropertyChanged("CurrentTileLayerVM");
            }
        }

        public ObservableCollection<MainTabControlTabItemViewModel> PropertiesTabViewModels { get; private set; }

        /// <summary>
        /// Keyed by exact runtime type, because the rebuild looks up CurrentLayer.GetType(); a
        /// subclass of a key type gets no core tabs.
        /// </summary>
        private readonly Dictionary<Type, IList<Func<ILayer, MainTabControlTabItemViewModel>>> coreTabItemViewModelLookup = new Dictionary<Type, IList<Func<ILayer, MainTabControlTabItemViewModel>>>();

        private MainTabControlTabItemViewModel selectedPropertiesTabViewModel;

        public MainTabControlTabItemViewModel SelectedPropertiesTabViewModel
        {
            get { return selectedPropertiesTabViewModel; }
            set
            {
                selectedPropertiesTabViewModel = value;
                OnPropertyChanged("SelectedPropertiesTabViewModel");
            }
        }

        static MainTabControlViewModel()
        {
            // Read once per process. Guid.Parse throws if the setting is missing or malformed,
            // which makes the static initialization of this type fail.
            offlineGuid = Guid.Parse(ConfigurationManager.AppSettings["OfflinePluginGuid"]);
        }

        public MainTabControlViewModel(MainWindowViewModel mainWindowViewModel, MultiChannelCorrelationViewModel multiChannelCorrelationViewModel, OverviewViewerControlViewModel overviewViewerControlViewModel, IEventAggregator eventAggregator)
        {
            PropertiesTabViewModels = new ObservableCollection<MainTabControlTabItemViewModel>();

            // The lookup is built before services are resolved; it only captures view models from
            // mainWindowViewModel.
            BuildCoreTabItemLookup(mainWindowViewModel);
            uiPluginContainer = MapsServices.GetService<IUIPluginContainer>();
            dispatcherService = MapsServices.GetService<IDispatcherService>();

            analyticsService = ((IServiceLocator)MapsServices.Current).GetService<IAnalyticsService>();
            analyticsService.AnalyticsProviderChanged += AnalyticsService_AnalyticsProviderSet;
            // Current may be null at this point; AnalyticsService_AnalyticsProviderSet attaches
            // the same handlers once a provider is set.
            if (analyticsService.Current != null)
            {
                analyticsService.Current.ProviderChanged += Current_ProviderChanged;
                // Both provider and status changes lead to a tab rebuild through the same handler.
                analyticsService.Current.StatusChanged += Current_ProviderChanged;
            }

            multiChannelCorrelationTabItem = new MainTabControlTabItemViewModel
            {
                Header = "Visualization",
                ContentViewModel = multiChannelCorrelationViewModel
            };

            overviewViewerTabItem = new MainTabControlTabItemViewModel
            {
                Header = "Overview",
                ContentViewModel = overviewViewerControlViewModel
            };
            // Overview starts as the only tab, and the rebuild later inserts all other tabs in
            // front of it.
            this.PropertiesTabViewModels.Add(overviewViewerTabItem);
            // Subscribes last, so the message handlers only run on a fully built instance.
            eventAggregator.Subscribe(this);
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // dispose managed state (managed objects).
                analyticsService.AnalyticsProviderChanged -= AnalyticsService_AnalyticsProviderSet;
                if (analyticsService.Current != null)
                {
                    analyticsService.Current.ProviderChanged -= Current_ProviderChanged;
                    analyticsService.Current.StatusChanged -= Current_ProviderChanged;
                }
            }

            // call dispose on base class
            base.OnDispose(disposing);
        }

        private void AnalyticsService_AnalyticsProviderSet(object sender, EventArgs e)
        {
            if (analyticsService.Current != null)
            {
                // Removing before adding keeps a single handler on the provider even if it is set
                // more than once.
                analyticsService.Current.ProviderChanged -= Current_ProviderChanged;
                analyticsService.Current.StatusChanged -= Current_ProviderChanged;
                analyticsService.Current.ProviderChanged += Current_ProviderChanged;
                analyticsService.Current.StatusChanged += Current_ProviderChanged;
            }
        }

        private void Current_ProviderChanged(object sender, EventArgs e)
        {
            // The rebuild goes through the dispatcher service because it changes collections and
            // properties that the UI binds to.
            dispatcherService.Invoke((Action)UpdateTabContents);
        }

        public void UpdateTabContents()
        {
            // Serves as the Action for the dispatcher and as the message handler; passing false
            // lets the previously selected tab be restored.
            UpdateTabContents(false);
        }

        public void UpdateTabContents(bool selectFirstTab)
        {
            listLayerControls = new List<PluginLayerEditControlViewModel>();

            FillListLayerControls();

            // A previous tab is only remembered when a layer is selected; with no layer, the first
            // tab is selected.
            var oldTab = CurrentLayer != null ? selectedPropertiesTabViewModel : null;

            // Keep the Overview tab, but remove the others, and recreate them below
            while (PropertiesTabViewModels.Count > 1)
            {
                // Removes entries from the front until only the last one is left, which is the
                // Overview tab added in the constructor, so Overview stays last.
                PropertiesTabViewModels.RemoveAt(0);
            }

            // The cast relies on the constructor having stored a MultiChannelCorrelationViewModel
            // as this tab's content.
            if (((MultiChannelCorrelationViewModel)multiChannelCorrelationTabItem.ContentViewModel).IsVisible)
            {
                PropertiesTabViewModels.Insert(0, multiChannelCorrelationTabItem);
            }

            // Each item is inserted at index 0, so reversing first preserves the ascending
            // Position order. Example: A at position 1 and B at position 2 are reversed to B, A,
            // and inserting B and then A gives A, B in front of Visualization and Overview.
            listLayerControls.Reverse();
            foreach (var plugin in listLayerControls)
            {
                var item = new MainTabControlTabItemViewModel
                {
                    Header = plugin.Header,
                    ContentViewModel = plugin
                };

                PropertiesTabViewModels.Insert(0, item);
            }

            // other layer edit controls
            if (CurrentLayer != null && coreTabItemViewModelLookup.ContainsKey(CurrentLayer.GetType()))
            {
                foreach (var vm in coreTabItemViewModelLookup[CurrentLayer.GetType()])
                {
                    var tabItemViewModel = vm(CurrentLayer);
                    if (tabItemViewModel != null)
                    {
                        PropertiesTabViewModels.Insert(0, tabItemViewModel);
                    }
                }
            }

            // Matched by header text, because layer tabs are new instances after each rebuild and
            // the old reference is no longer in the collection.
            var equivalenceTab = oldTab != null ? PropertiesTabViewModels.FirstOrDefault(i => i.Header.Equals(oldTab.Header)) : null;

            // selectFirstTab takes precedence over restoring the previous tab; if no tab has the
            // old header, the first tab is selected.
            if (!selectFirstTab && equivalenceTab != null)
            {
                SelectedPropertiesTabViewModel = equivalenceTab;
            }
            else if (PropertiesTabViewModels.Count >= 1)
            {
                SelectedPropertiesTabViewModel = PropertiesTabViewModels[0];
            }

            AddAutomationId();
        }

        /// <summary>
        /// Checks the content types one after another, so a later match overwrites an earlier one.
        /// If no check yields a non-blank id, the tab's existing AutomationID is left unchanged.
        /// </summary>
        private void AddAutomationId()
        {
            foreach (var mainTabControlTabItemViewModel in this.PropertiesTabViewModels)
            {
                var automationId = string.Empty;
                if (mainTabControlTabItemViewModel.ContentViewModel is PluginLayerEditControlViewModel)
                {
                    var controlAutomationId = (mainTabControlTabItemViewModel.ContentViewModel as PluginLayerEditControlViewModel)?
                        .Control?.GetValue(AutomationProperties.AutomationIdProperty).ToString();
                    if (!string.IsNullOrWhiteSpace(controlAutomationId))
                    {
                        // Appends "Header" to the control's own automation id; for example, a
                        // control id Foo yields FooHeader.
                        automationId = String.Format("{0}Header", controlAutomationId);
                    }
                }
                if (mainTabControlTabItemViewModel.ContentViewModel is MeasurementViewModel)
                {
                    automationId = "Measurement";
                }
                if (mainTabControlTabItemViewModel.ContentViewModel is AnnotationViewModel)
                {
                    //We can not use the title from the resources as it is used for the Annotation layer name in the tile view
                    automationId = string.Format("{0}Header", "MapsUIMapsUIIdentifiersAnnotationTab");
                }

                if (mainTabControlTabItemViewModel.ContentViewModel is GridSquaresViewModel)
                {
                    automationId = "GridSquares";
                }
                if (mainTabControlTabItemViewModel.ContentViewModel is HolderLayerViewModel)
                {
                    automationId = "HolderControl";
                }
                if (mainTabControlTabItemViewModel.ContentViewModel is ImageEditControlViewModel)
                {
                    //We can not use the title from the resources as it is used for the Group name in the tile view
                    automationId = string.Format("{0}Header", "MapsUIMapsUIIdentifiersImageTab");
                }

                if (mainTabControlTabItemViewModel.ContentViewModel is GroupEditControlViewModel)
                {
                    automationId = string.Format("{0}Header", "MapsUIMapsUIIdentifiersLayerTab");
                }
                if (mainTabControlTabItemViewModel.ContentViewModel is OverviewViewerControlViewModel)
                {
                    automationId = "OverviewTab";
                }
                if (mainTabControlTabItemViewModel.ContentViewModel is MultiChannelCorrelationViewModel)
                {
                    automationId = "Visualization";
                }

                if (!string.IsNullOrWhiteSpace(automationId))
                {
                    mainTabControlTabItemViewModel.AutomationID = automationId;
                }
            }
        }

        /// <summary>
        ///     An adapter pattern is used to display the layer editor in the map_tab_control window
        /// </summary>
        private void FillListLayerControls()
        {
            // Only tile layers get plugin edit controls; for any other layer the list stays empty.
            if (CurrentLayer is TileLayer)
            {
                ITileLayer tileLayerAdapter = Maps.Plugins.Data.Adapters.CreateAdapter(CurrentLayer as TileLayer);
                var plugins = uiPluginContainer.GetControlInterfaces<ITileLayerMainEditControl>()
                    .Where(c => c.CanServe(tileLayerAdapter));

                // Fallback when no main edit control can serve the adapter: it uses the tile edit
                // control whose PluginGuid equals the configured offline GUID. SingleOrDefault
                // throws if more than one control matches.
                if (!plugins.Any())
                {
                    ITileLayerEditControl tileLayerEditControl = uiPluginContainer.GetControlInterfaces<ITileLayerEditControl>().SingleOrDefault(c => IsOffline(c.PluginGuid));
                    if (tileLayerEditControl != null)
                    {
                        // The tab is attributed to the adapter's PluginGuid, while its header,
                        // control, position and image come from the offline control.
                        listLayerControls.Add(new PluginLayerEditControlViewModel(tileLayerAdapter.PluginGuid, tileLayerEditControl.Header, tileLayerEditControl.Control, tileLayerEditControl.RequestedPositionInUi, tileLayerEditControl.HeaderImageResourceString));
                    }
                    else
                    {
                        Log.Warning($"The basic tab for this type of layer was not found: {tileLayerAdapter.PluginGuid}. The layer is displayed without basic information.");
                    }
                }
                // This return a list for TileLayer (in case it is not the base layer). It is possible that some plugins add controls to the panel.
                // This loop also allows the missing plugins to be added to the list (for example, the ones that wants to have no technical informationsn and only add some compent at the end of the panel.
                else if (CurrentLayer is IPluginOwned)
                {
                    foreach (var p in plugins)
                    {
                        listLayerControls.Add(new PluginLayerEditControlViewModel(((IPluginOwned)CurrentLayer).PluginGuid, p.Header, p.Control, p.RequestedPositionInUi, p.HeaderImageResourceString));
                    }
                }
                
                // Hidden controls are dropped here, and the rest are sorted by ascending Position,
                // an order UpdateTabContents reverses before inserting.
                listLayerControls = listLayerControls.Where(lc => lc.Visibility == Visibility.Visible).OrderBy(lc => lc.Position).ToList();
            }
        }

        private void BuildCoreTabItemLookup(MainWindowViewModel mainVm)
        {
            // A single font format tab instance, shared by the annotation and measurement
            // factories, so the same object reappears across rebuilds.
            var fontFormatTabItemVM = new MainTabControlTabItemViewModel { ContentViewModel = mainVm.FontFormatTabViewModel, Header = "FONT FORMAT" };

            var annotationTabs = new List<Func<ILayer, MainTabControlTabItemViewModel>>
            {
                layer =>
                {
                    // The font format tab is offered only for annotation layers that are not
                    // areas; returning null makes the rebuild skip it.
                    if (!(layer is AnnotationLayer annotationLayer) || annotationLayer.IsArea)
                        return null;
                    return fontFormatTabItemVM;
                },
                _ => new MainTabControlTabItemViewModel
                {
                    ContentViewModel = mainVm.AnnotationViewModel,
                    Header = "ANNOTATION"
                }
            };

            var measurementTabs = new List<Func<ILayer, MainTabControlTabItemViewModel>>
            {
                _ => fontFormatTabItemVM,
                _ => new MainTabControlTabItemViewModel {ContentViewModel = mainVm.MeasurementViewModel, Header = "MEASUREMENT"}
            };

            coreTabItemViewModelLookup.Add(typeof(AnnotationLayer), annotationTabs);
            coreTabItemViewModelLookup.Add(typeof(MeasurementLayer), measurementTabs);

            coreTabItemViewModelLookup.Add(typeof(GridSquaresLayer), new List<Func<ILayer, MainTabControlTabItemViewModel>> { _ => new MainTabControlTabItemViewModel { ContentViewModel = mainVm.GridSquaresViewModel, Header = "GRID SQUARES" } });
            // The three holder layer types share the same HolderLayerViewModel and header, but
            // each rebuild creates a new tab item for it.
            coreTabItemViewModelLookup.Add(typeof(HolderLayer), new List<Func<ILayer, MainTabControlTabItemViewModel>> { _ => new MainTabControlTabItemViewModel { ContentViewModel = mainVm.HolderLayerViewModel, Header = "HOLDER" } });
            coreTabItemViewModelLookup.Add(typeof(HolderOutlineLayer), new List<Func<ILayer, MainTabControlTabItemViewModel>> { _ => new MainTabControlTabItemViewModel { ContentViewModel = mainVm.HolderLayerViewModel, Header = "HOLDER" } });
            coreTabItemViewModelLookup.Add(typeof(HolderFiducialLayer), new List<Func<ILayer, MainTabControlTabItemViewModel>> { _ => new MainTabControlTabItemViewModel { ContentViewModel = mainVm.HolderLayerViewModel, Header = "HOLDER" } });
            coreTabItemViewModelLookup.Add(typeof(LayerGroup), new List<Func<ILayer, MainTabControlTabItemViewModel>> { _ => new MainTabControlTabItemViewModel { ContentViewModel = mainVm.GroupEditControlViewModel, Header = "LAYER" } });
            coreTabItemViewModelLookup.Add(typeof(ImagePyramidLayer), new List<Func<ILayer, MainTabControlTabItemViewModel>> { _ => new MainTabControlTabItemViewModel { ContentViewModel = mainVm.ImageEditControlViewModel, Header = "IMAGE" } });
        }

       void IHandle<TileLayerVMUpdated>.Handle(TileLayerVMUpdated message)
        {
            // Any other kind of message layer, including null, clears CurrentTileLayerVM.
            if (message.CurrentLayer is TileLayerViewModel)
            {
                CurrentTileLayerVM = message.CurrentLayer as TileLayerViewModel;
            }
            else
            {
                CurrentTileLayerVM = null;
            }
        }

        void IHandle<MainTabControlViewModelStatusChanged>.Handle(MainTabControlViewModelStatusChanged message)
        {
            // Rebuilds with selectFirstTab false, keeping the selected tab when its header still
            // exists.
            UpdateTabContents();
        }

        /// <summary>
        /// Determines whether the guid is equal to the GUID of the offline plugin set in the app.config of
        /// the Maps.exe. Needed to deactivate the offline plugin to use it as fallback for layers served
        /// by other plugins that are not loaded at the moment.
        /// </summary>
        private static bool IsOffline(Guid guid)
        {
            // Compares against the GUID read from app settings in the static constructor.
            return guid == offlineGuid;
        }
    }
}
