/*
 * Keeps a WPF-facing view of layers and layer action lists in step with a shared layer action
 * panel service, the layers manager, the selection service and the current project. Layers of the
 * current project are adapted into an observable collection whose default collection view is
 * filtered by the selected list's predicate. Moving the view's current item writes the selected
 * layer back to the service, and service events pull list and layer selection back in. Most
 * handlers hop onto the UI thread before touching the collections. Availability flags and the
 * previous/next commands are recomputed after changes, and every subscription made in the
 * constructor is undone in OnDispose.
 */
using Rendario.Applications.Perseus.Project;

namespace Maps.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Interfaces;
    using Maps.Common.Services;
    using Maps.Plugins.Data;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Controls;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Services;
    using Maps.Plugins.ViewModels;

    /// <summary>View model of the layer action panel.</summary>
    public class LayerActionPanelViewModel : ViewModelBase
    {
        #region Fields

        private readonly IPerseusApplication application;
        private IDispatcherService dispatcherService;
        private LayerActionPanelService layerActionService;
        private ILayersManagerService layersManagerService;
        private ISelectionService selectionService;
        private bool panelAvailable;
        private bool listsAvailable;
        private bool layersAvailable;
        /// <summary>
        /// Kept so the FilterChanged handler can be detached from the old list when the selection
        /// moves, and on dispose.
        /// </summary>
        private ILayerActionListInternal selectedList;
        /// <summary>
        /// Mutable backing store of the read-only Lists property; only this class adds to or
        /// removes from it.
        /// </summary>
        private ObservableCollection<ILayerActionListInternal> lists;
        /// <summary>
        /// Backing store of the Layers collection view; filtering and the current position live in
        /// the view, not here.
        /// </summary>
        public ObservableCollection<ILayer> layers;
        /// <summary>
        /// The requested open state only; PanelOpen reports it only while the panel is available.
        /// </summary>
        private bool panelOpen = true;

        #endregion

        #region Constructors

        /// <summary>
        /// The service argument must be the concrete LayerActionPanelService, because the lists'
        /// CollectionChanged, the panel-open event and the writable selections are used through it.
        /// A different implementation fails the cast below and throws just as null does. The
        /// selection service is stored without a check.
        /// </summary>
        public LayerActionPanelViewModel(
            IPerseusApplication application,
            ILayersManagerService layersManangerService,
            ISelectionService selectionService,
            ILayerActionPanelService layerActionPanelService,
            IUIPluginContainer uiPluginContainer,
            IDispatcherService dispatcherService)
        {
            this.application = application;
            this.selectionService = selectionService;
            this.dispatcherService = dispatcherService;
            if (dispatcherService == null)
            {
                throw new ArgumentNullException("Dispatcher service not available.");
            }

            // An "as" cast yields null for another ILayerActionPanelService implementation, so
            // this one check covers both a missing and an unsupported service.
            this.layerActionService = layerActionPanelService as LayerActionPanelService;
            if (this.layerActionService == null)
            {
                throw new ArgumentNullException("Layer action service not available.");
            }

            if (uiPluginContainer == null)
            {
                throw new ArgumentNullException("Plugin UI container not available.");
            }

            this.layersManagerService = layersManangerService;
            if (this.layersManagerService == null)
            {
                throw new ArgumentNullException("Layers manager service not available");
            }

            this.PreviousLayerCommand = new MapsCommand(_ => this.SelectPreviousLayer(), this.CanPreviousLayerCommandExecute, nameof(this.PreviousLayerCommand), false);
            this.NextLayerCommand = new MapsCommand(_ => this.SelectNextLayer(), this.CanNextLayerCommandExecute, nameof(this.NextLayerCommand), false);

            // Must run before UpdatePanelAvailability, which counts the toolbar controls.
            this.LoadPluginUIContent(uiPluginContainer);

            this.lists = new ObservableCollection<ILayerActionListInternal>();
            this.Lists = new ReadOnlyObservableCollection<ILayerActionListInternal>(this.lists);

            this.layers = new ObservableCollection<ILayer>();
            // The default view is what the UI binds to; Filter, CurrentItem and CurrentPosition
            // below all act on this view rather than on the raw collection.
            this.Layers = CollectionViewSource.GetDefaultView(this.layers);
            // Hooked before layers are loaded, so the first current item chosen during loading is
            // already pushed to the service.
            this.Layers.CurrentChanged += this.Layers_CurrentChanged;

            this.LoadLists();
            this.LoadLayers();

            // When the service has no selected list, the setter is skipped (null equals null), so
            // the filter is applied explicitly on the next line; with a null list it hides every
            // layer.
            this.SelectedList = this.layerActionService.SelectedList as ILayerActionListInternal;
            this.ApplyFilter(this.SelectedList);
            // Runs after the filter, because SelectLayer ignores a layer that the filtered view
            // does not contain.
            this.SelectLayer(layerActionPanelService.SelectedLayer);

            this.UpdatePanelAvailability();
            this.UpdatePanelOpen(this.layerActionService.PanelOpenRequested);
            this.UpdateSelectorsAvailability();

            this.layerActionService.PanelOpenRequestedChanged += this.LayerActionService_PanelOpenRequestedChanged;
            this.layerActionService.SelectedLayerChanged += this.LayerActionService_SelectedLayerChanged;
            this.layerActionService.SelectedListChanged += this.LayerActionService_SelectedListChanged;
            ((INotifyCollectionChanged)this.layerActionService.Lists).CollectionChanged += this.LayerActionService_ListsCollectionChanged;
            this.layersManagerService.LayerRemoved += this.LayersManagerService_LayerRemoved;
            this.layersManagerService.LayerAdded += this.LayersManagerService_LayerAdded;
            // The project service is looked up again on each access of the property, here and in
            // OnDispose.
            this.projectService.CurrentProjectChanged += this.ProjectManager_CurrentProjectChanged;
        }

        #endregion

        #region Public Properties

        /// <summary>Gets or sets a value indicating whether the layers panel is available.</summary>
        public bool PanelAvailable
        {
            get => this.panelAvailable;
            set
            {
                if (this.panelAvailable != value)
                {
                    this.panelAvailable = value;
                    this.OnPropertyChanged(nameof(PanelAvailable));
                    // PanelOpen is derived from PanelAvailable, so bindings to it must be
                    // refreshed too.
                    this.OnPropertyChanged(nameof(PanelOpen));
                }
            }
        }

        /// <summary>Gets or sets a value indicating whether the layers panel is open.</summary>
        public bool PanelOpen
        {
            // Example: toolbar controls exist but no lists, so PanelAvailable is false and the
            // panel reads as closed even if panelOpen is true.
            get => this.PanelAvailable && this.panelOpen;
            set
            {
                if (this.panelOpen != value)
                {
                    this.panelOpen = value;
                    this.OnPropertyChanged(nameof(PanelOpen));
                }
            }
        }

        /// <summary>Gets a value indicating whether any layer list is available.</summary>
        public bool ListsAvailable
        {
            get => this.listsAvailable;
            set
            {
                if (this.listsAvailable != value)
                {
                    this.listsAvailable = value;
                    this.OnPropertyChanged(nameof(ListsAvailable));
                }
            }
        }

        /// <summary>Gets or sets a value indicating whether any layer is available.</summary>
        public bool LayersAvailable
        {
            get => this.layersAvailable;
            set
            {
                if (this.layersAvailable != value)
                {
                    this.layersAvailable = value;
                    this.OnPropertyChanged(nameof(LayersAvailable));
                }
            }
        }

        /// <summary>Gets or sets the selected layer list.</summary>
        public ILayerActionListInternal SelectedList
        {
            get => this.selectedList;
            set
            {
                if (this.selectedList != value)
                {
                    // Detaching first keeps a deselected list's filter changes from re-filtering
                    // the view.
                    if (this.selectedList != null)
                    {
                        this.selectedList.FilterChanged -= SelectedList_FilterChanged;
                    }

                    this.selectedList = value;

                    if (this.selectedList != null)
                    {
                        this.selectedList.FilterChanged += SelectedList_FilterChanged;
                    }

                    // Writing back keeps the service and this view model agreeing on the
                    // selection; the equality check above stops a repeat when the service reports
                    // back the same list.
                    this.layerActionService.SelectedList = this.selectedList;

                    this.ApplyFilter(this.selectedList);
                    this.UpdateSelectorsAvailability();
                    this.OnPropertyChanged(nameof(SelectedList));
                }
            }
        }

        /// <summary>Gets the <see cref="PreviousLayerCommand" />.</summary>
        public IMapsCommand PreviousLayerCommand { get; }

        /// <summary>
        /// CurrentPosition is -1 when no layer is current, which also disables this command.
        /// </summary>
        private bool CanPreviousLayerCommandExecute() => this.LayersAvailable && this.Layers.CurrentPosition > 0;

        /// <summary>Gets the <see cref="NextLayerCommand" />.</summary>
        public IMapsCommand NextLayerCommand { get; }

        /// <summary>
        /// Counts the filtered view, not the raw collection. Example: 3 visible layers with
        /// position 2 disables Next, and position -1 enables it, so Next moves to the first layer.
        /// </summary>
        private bool CanNextLayerCommandExecute() => this.LayersAvailable && this.Layers.CurrentPosition < this.Layers.Cast<ILayer>().Count() - 1;

        /// <summary>Gets the plugin toolbar controls.</summary>
        public List<Control> PluginToolbarControls { get; private set; }

        /// <summary>Gets the live collection of layer action lists.</summary>
        public ReadOnlyObservableCollection<ILayerActionListInternal> Lists { get; private set; }

        /// <summary>Gets the filtered view of layers.</summary>
        public ICollectionView Layers { get; private set; }
                #endregion

        #region Private Properties

        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        #endregion

        #region Methods

        /// <summary>
        /// Undoes in turn the subscriptions made in the constructor and in the SelectedList setter;
        /// ClearLayers also detaches every per-layer PropertyChanged handler.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (this.selectedList != null)
                {
                    this.selectedList.FilterChanged -= this.SelectedList_FilterChanged;
                }

                this.Layers.CurrentChanged -= this.Layers_CurrentChanged;
                this.ClearLayers();

                this.layerActionService.PanelOpenRequestedChanged -= this.LayerActionService_PanelOpenRequestedChanged;
                this.layerActionService.SelectedLayerChanged -= this.LayerActionService_SelectedLayerChanged;
                this.layerActionService.SelectedListChanged -= this.LayerActionService_SelectedListChanged;
                ((INotifyCollectionChanged)this.layerActionService.Lists).CollectionChanged -= this.LayerActionService_ListsCollectionChanged;
                this.layersManagerService.LayerRemoved -= this.LayersManagerService_LayerRemoved;
                this.layersManagerService.LayerAdded -= this.LayersManagerService_LayerAdded;
                this.projectService.CurrentProjectChanged -= this.ProjectManager_CurrentProjectChanged;
            }

            base.OnDispose(disposing);
        }

        /// <summary>
        /// Rebuilds the whole layer collection from the current project; with no project it leaves
        /// the collection empty.
        /// </summary>
        private void LoadLayers()
        {
            this.ClearLayers();

            PerseusProject project = this.projectService.CurrentProject;
            if (project != null)
            {
                foreach (Rendario.Applications.Perseus.Project.ILayer projectLayer in project.AllLayers<Rendario.Applications.Perseus.Project.ILayer>(false))
                {
                    // Project layers are wrapped by Adapters.CreateAdapter before being stored, so
                    // the collection holds adapters rather than the project objects.
                    this.AddLayer(Adapters.CreateAdapter(projectLayer));
                }
            }

            // Clearing and adding reset the view, so the filter is reapplied and the service's
            // selected layer is selected again on the UI thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.ApplyFilter(this.SelectedList);
                this.SelectLayer(this.layerActionService.SelectedLayer);
            }));
        }

        private void ClearLayers()
        {
            // The collection backs a WPF view, so it is only read and changed on the UI thread,
            // even when called from a project switch on another thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Handlers are detached before clearing so that removed layers no longer trigger
                // re-filtering.
                foreach (INotifyPropertyChanged notifyingLayer in this.layers)
                {
                    if (notifyingLayer != null)
                    {
                        notifyingLayer.PropertyChanged -= this.Layer_PropertyChanged;
                    }
                }

                this.layers.Clear();
            }));
        }

        private void AddLayer(ILayer layer)
        {
            // The implicit conversion shows that ILayer carries PropertyChanged; the handler is
            // attached before the layer becomes visible in the view.
            INotifyPropertyChanged notifyingLayer = layer;
            if (notifyingLayer != null)
            {
                notifyingLayer.PropertyChanged += this.Layer_PropertyChanged;
            }

            Application.Current.Dispatcher.Invoke(new Action(() => this.layers.Add(layer)));
        }

        private void RemoveLayer(ILayer layer)
        {
            // Removed on the UI thread first, then detached, so no change notifications arrive for
            // a layer that is still listed but has lost its handler.
            Application.Current.Dispatcher.Invoke(new Func<bool>(() => this.layers.Remove(layer)));

            INotifyPropertyChanged notifyingLayer = layer;
            if (notifyingLayer != null)
            {
                notifyingLayer.PropertyChanged -= this.Layer_PropertyChanged;
            }
        }

        private void Layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property other than IsSelected may change whether the list's predicate accepts
            // the layer, so the view is refiltered; IsSelected changes are ignored here.
            if (e.PropertyName != "IsSelected")
            {
                this.dispatcherService.BeginInvoke(new Action(() =>
                {
                    this.ApplyFilter(this.SelectedList);
                    // The selection service's current layer, not the panel service's, is
                    // reselected after a refresh.
                    this.SelectLayer(this.selectionService.CurrentLayer);
                }));
            }
        }

        /// <summary>
        /// Copies the service's lists into the local collection; later changes arrive through
        /// LayerActionService_ListsCollectionChanged.
        /// </summary>
        private void LoadLists()
        {
            this.lists.Clear();
            foreach (ILayerActionListInternal list in this.layerActionService.Lists)
            {
                this.lists.Add(list);
            }
        }

        /// <summary>
        /// Refresh re-runs the predicate over every layer. The list is captured in the lambda, so a
        /// later list needs another call here.
        /// </summary>
        private void ApplyFilter(ILayerActionListInternal list)
        {
            if (list != null)
            {
                this.Layers.Filter = o => list.Filter(o as ILayer);
                this.Layers.Refresh();
                return;
            }

            // With no selected list, the view shows no layers, so LayersAvailable becomes false
            // and both commands are disabled.
            this.Layers.Filter = o => false;
            this.Layers.Refresh();
        }

        private void LoadPluginUIContent(IUIPluginContainer uiPluginContainer)
        {
            IList<Control> controls = uiPluginContainer.GetControls<ILayerActionToolbarControl>();
            // Copied into a new list, so later changes to the container's result are not seen
            // here.
            this.PluginToolbarControls = new List<Control>(controls);
        }

        private void UpdatePanelOpen(bool openRequested)
        {
            this.PanelOpen = openRequested;
        }

        private void UpdatePanelAvailability()
        {
            // The null-conditional comparison is false for a null collection. The panel is
            // available only with at least one toolbar control and at least one list.
            this.PanelAvailable = this.PluginToolbarControls?.Count > 0 && this.Lists?.Count > 0;
        }

        private void UpdateSelectorsAvailability()
        {
            this.ListsAvailable = this.Lists?.Count > 0;
            // IsEmpty reflects the filtered view. Example: ten layers that the selected list
            // rejects leave LayersAvailable false.
            this.LayersAvailable = !this.Layers.IsEmpty;
            // Both commands depend on the current position and the visible count, which may have
            // changed, so bound buttons must re-query them.
            this.PreviousLayerCommand.RaiseCanExecuteChanged();
            this.NextLayerCommand.RaiseCanExecuteChanged();
        }

        private void SelectPreviousLayer()
        {
            this.Layers.MoveCurrentToPrevious();
        }

        private void SelectNextLayer()
        {
            this.Layers.MoveCurrentToNext();
        }

        private void SelectLayer(ILayer layer)
        {
            // A layer hidden by the filter is ignored and the current item stays as it is; null
            // moves the current position off every layer.
            if (this.Layers.Contains(layer) || layer == null)
            {
                this.Layers.MoveCurrentTo(layer);
            }
        }

        private void Layers_CurrentChanged(object sender, EventArgs e)
        {
            // Only a real layer is pushed to the service; when nothing is current, the service
            // keeps its previous selection.
            if (this.Layers.CurrentItem is ILayer currentLayer)
            {
                this.layerActionService.SelectedLayer = currentLayer;
            }

            this.UpdateSelectorsAvailability();
        }

        /// <summary>
        /// Queued to the UI thread; RemoveLayer then does the removal and detaches the handler.
        /// </summary>
        private void LayersManagerService_LayerRemoved(object s, LayerEventArgs e)
        {
            this.dispatcherService.BeginInvoke(new Action(() => this.RemoveLayer(e.Layer)));
        }

        private void LayersManagerService_LayerAdded(object s, LayerEventArgs e)
        {
            this.dispatcherService.BeginInvoke(new Action(() => this.AddLayer(e.Layer)));
        }

        /// <summary>
        /// A project switch rebuilds the layers; LoadLayers and ClearLayers marshal their
        /// collection work to the UI thread themselves.
        /// </summary>
        private void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            this.LoadLayers();
        }

        private void SelectedList_FilterChanged(object sender, EventArgs e)
        {
            this.dispatcherService.BeginInvoke(new Action(() =>
            {
                // Only the currently selected list is subscribed, so the sender is that list.
                this.ApplyFilter(sender as ILayerActionListInternal);
                this.SelectLayer(this.selectionService.CurrentLayer);
            }));
        }

        private void LayerActionService_PanelOpenRequestedChanged(object sender, bool e)
        {
            this.UpdatePanelOpen(e);
        }

        private void LayerActionService_SelectedListChanged(object sender, EventArgs<ILayerActionList> e)
        {
            this.dispatcherService.BeginInvoke(new Action(() =>
            {
                // The list is set first so that its filter is in place before SelectLayer checks
                // whether the view contains the layer.
                this.SelectedList = this.layerActionService.SelectedList as ILayerActionListInternal;
                this.SelectLayer(this.layerActionService.SelectedLayer);
            }));
        }

        /// <summary>
        /// Handled the same way as a list change, so list and layer are both reread from the
        /// service in the same order.
        /// </summary>
        private void LayerActionService_SelectedLayerChanged(object s, LayerEventArgs e)
        {
            this.dispatcherService.BeginInvoke(new Action(() =>
            {
                this.SelectedList = this.layerActionService.SelectedList as ILayerActionListInternal;
                this.SelectLayer(this.layerActionService.SelectedLayer);
            }));
        }

        private void LayerActionService_ListsCollectionChanged(object s, NotifyCollectionChangedEventArgs e)
        {
            // Runs synchronously on the UI thread, so the local lists match the service before
            // this handler returns.
            this.dispatcherService.Invoke(
                new Action(() =>
                {
                    // Reset carries no old items, so the local collection is emptied instead.
                    if (e.Action == NotifyCollectionChangedAction.Reset)
                    {
                        this.lists.Clear();
                    }

                    if (e.OldItems != null)
                    {
                        foreach (object oldItem in e.OldItems)
                        {
                            this.lists.Remove(oldItem as ILayerActionListInternal);
                        }
                    }

                    // Replace and Move report both old and new items. Removing and then adding
                    // appends moved items at the end, so the local order can differ from the
                    // service.
                    if (e.NewItems != null)
                    {
                        foreach (object newItem in e.NewItems)
                        {
                            this.lists.Add(newItem as ILayerActionListInternal);
                        }
                    }

                    // List count changes can switch the panel and the list selector on or off.
                    this.UpdatePanelAvailability();
                    this.UpdateSelectorsAvailability();
                }),
                Array.Empty<object>());
        }

        #endregion
    }
}
