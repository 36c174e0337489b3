/*
 * Wraps one project layer as a node of the layer tree view and mirrors the layer hierarchy as a
 * tree of these view-models. FromILayer picks the concrete subclass by the layer's runtime type.
 * The constructor wires commands, loads icons from plugin icon providers, builds child nodes for
 * group layers and subscribes to the group's collection changes, selection changes, layer moves
 * and the layer's own property changes. Refresh recomputes drag, drop and menu flags from layer
 * permissions, licensing and the owning LayerControlViewModel. OnDispose removes those
 * subscriptions and disposes the child nodes recursively.
 */
namespace Maps.UI.ViewModels.LayerControlViewModels
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Rendario.Applications.Perseus.Project;
    using Maps.Common.Services;
    using Maps.Licensing.Interfaces;
    using Maps.Plugins.Data;
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Controls;
    using Maps.Plugins.Interfaces.Logging;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.ViewModels;
    using Maps.Plugins.ViewModels.Messaging;
    using Maps.UI.ViewModels.JobControlViewModels;
    using ILayer = Rendario.Applications.Perseus.Project.ILayer;

    /// <summary>
    /// Abstract base for every layer node; subclasses must supply CanAlign and may override Refresh
    /// and IsLicensed to change the licence option that gates dragging and dropping.
    /// </summary>
    public abstract class LayerViewModelBase : Maps.UI.ViewModels.ViewModelBase, ILayerDependant
    {
        #region Private Members

        /// <summary>
        /// Set by CheckIfNestedLayerSelected whenever selection changes or a layer moves; true when
        /// any descendant layer, at any depth, is selected.
        /// </summary>
        private bool isNestedChildSelected;
        private bool isCurrent;
        private bool validDropTarget;
        private bool validDragSource;
        private bool moveDownEnabled;
        private bool moveUpEnabled;

        private bool centerViewEnabled;
        private bool rotateToEnabled;
        private bool rotateToVisible;
        private Control iconControl;
        private Control statusIconControl;
        /// <summary>
        /// The three mouse-over flags are only assigned from outside this class, and their setters
        /// raise a change notification on every assignment, even when the value is unchanged.
        /// </summary>
        private bool mMouseOverTopHalf;
        private bool mMouseOverBottomHalf;
        private bool mMouseOverMiddle;

        #endregion Private Members

        #region Public Properties

        /// <summary>
        /// Gets whether the layer supports the given alignment type
        /// </summary>
        /// <param name="alignmentType">The alignment type to check</param>
        /// <returns>Whether the alignment type is supported</returns>
        public abstract bool? CanAlign(AlignmentType alignmentType);

        /// <summary>
        /// Owning tree view-model; moves, centering, rotation, permission checks and the plugin
        /// container used for icons all go through it.
        /// </summary>
        public LayerControlViewModel LayerControlViewModel
        {
            get;
            private set;
        }

        /// <summary>
        ///     The represented layer
        /// </summary>
        public Rendario.Applications.Perseus.Project.ILayer Layer
        {
            get;
            private set;
        }

        /// <summary>
        /// The child layers
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LayerViewModelBase> Layers
        {
            get;
            private set;
        }

        public bool IsAtRoot
        {
            get
            {
                // True only when Layer is a LayerGroup held directly in the current project's
                // LayerGroups, so a nested group returns false; it reads
                // ProjectManager.CurrentProject on every call.
                return this.Layer is LayerGroup && this.LayerControlViewModel.ProjectManager.CurrentProject.LayerGroups.Contains(this.Layer as LayerGroup);
            }
        }

        /// <summary>
        ///     The display name displayed for the layer
        /// </summary>
        public string DisplayName
        {
            // Forwarded to the layer; the change notification reaches bindings through
            // layer_PropertyChanged, which re-raises the layer's property name as this object's
            // own.
            get { return this.Layer.DisplayName; }
        }

        /// <summary>
        ///     Is the layer visible?
        /// </summary>
        public bool Visible
        {
            // Visible, IsExpanded and IsSelected store nothing here: reads and writes go straight
            // to the layer, and notifications are relayed by layer_PropertyChanged.
            get { return this.Layer.Visible; }
            set { this.Layer.Visible = value; }
        }

        /// <summary>
        /// Is the layer group's children visible?
        /// </summary>
        public bool Enabled
        {
            get
            {
                // Exposes the layer's ParentVisible under another name, so layer_PropertyChanged
                // translates a ParentVisible change into an Enabled notification.
                return this.Layer.ParentVisible;
            }
        }

        /// <summary>
        ///     Is the layer expanded?
        /// </summary>
        public bool IsExpanded
        {
            get { return this.Layer.IsExpanded; }
            set { this.Layer.IsExpanded = value; }
        }

        /// <summary>
        ///     Is the layer selected?
        /// </summary>
        public bool IsSelected
        {
            get { return this.Layer.IsSelected; }
            set { this.Layer.IsSelected = value; }
        }

        public bool IsNestedChildSelected
        {
            get
            {
                return this.isNestedChildSelected;
            }

            set
            {
                this.isNestedChildSelected = value;
                this.OnPropertyChanged("IsNestedChildSelected");
            }
        }

        /// <summary>
        ///     Is the layer the displayed layer?
        /// </summary>
        public bool IsCurrent
        {
            // Unlike the flags below, IsCurrent and IsNestedChildSelected notify on every set,
            // whether or not the value changed.
            get { return this.isCurrent; }
            set
            {
                this.isCurrent = value;
                this.OnPropertyChanged("IsCurrent");
            }
        }

        /// <summary>
        /// Value indicating if the application is running in offline viewer mode.
        /// </summary>
        public bool IsOfflineViewer { get; private set; }

        /// <summary>
        /// Value indicating if the application is running on offline platform.
        /// </summary>
        public bool IsOfflinePlatform { get; private set; }

        /// <summary>
        /// Gets the viewmodel to wrap the specified Layer
        /// </summary>
        /// <param name="layer">The layer to find viewmodel for</param>
        /// <returns>ViewModel wrapping the layer</returns>
        public static LayerViewModelBase FromILayer(LayerControlViewModel layerControlViewModel, Rendario.Applications.Perseus.Project.ILayer layer)
        {
			// The first matching type check wins, so a layer type that derives from another type
			// in this chain must be tested before its base or it gets the base's view-model. A
			// null layer matches nothing and falls through to the exception.
			if (layer is HolderFiducialLayer)
            {
                return new HolderFiducialLayerViewModel(layerControlViewModel, (HolderFiducialLayer)layer);
			} 
            else if (layer is Rendario.Applications.Perseus.Project.PreviewLayer)
            {
				return new PreviewLayerViewModel(layerControlViewModel, (Rendario.Applications.Perseus.Project.PreviewLayer)layer);
            }
			else if (layer is LayerGroup)
			{
				return new LayerGroupViewModel(layerControlViewModel, (LayerGroup)layer);
			}
			else if (layer is TileLayer)
			{
				return new TileLayerViewModel(layerControlViewModel, (TileLayer)layer);
			}
            else if (layer is ImagePyramidLayer)
            {
                return new ImagePyramidLayerViewModel(layerControlViewModel, (ImagePyramidLayer)layer);
            }
			else if (layer is ImageLayer)
			{
				return new ImageLayerViewModel(layerControlViewModel, (ImageLayer)layer);
			}
            else if (layer is LargeImageLayer)
            {
                return new LargeImageLayerViewModel(layerControlViewModel, (LargeImageLayer)layer);
            }
            else if (layer is AnnotationLayer)
            {
                return new AnnotationLayerViewModel(layerControlViewModel, (AnnotationLayer)layer);
            }
            else if (layer is MeasurementLayer)
            {
                return new MeasurementLayerViewModel(layerControlViewModel, (MeasurementLayer)layer);
            }
            else if (layer is HolderOutlineLayer)
            {
                return new HolderOutlineLayerViewModel(layerControlViewModel, (HolderOutlineLayer)layer);
            }
            else if (layer is GridSquaresLayer)
            {
                return new GridSquaresLayerViewModel(layerControlViewModel, (GridSquaresLayer)layer);
            }
            // Any layer type not listed above ends up here, so adding a layer type requires a new
            // branch.
            throw new NotSupportedException("ILayer type unknown by LayerViewModelBase");
        }

        /// <summary>
        /// Gets if drop on this layer is supported
        /// </summary>
        public bool ValidDropTarget
        {
            get
            {
                return this.validDropTarget;
            }

            set
            {
                // The remaining flag setters compare before assigning, so repeated Refresh calls
                // with unchanged results raise no notifications.
                if (this.validDropTarget != value)
                {
                    this.validDropTarget = value;
                    this.OnPropertyChanged("ValidDropTarget");
                }
            }
        }

        /// <summary>
        /// Gets if dragging this layer is supported
        /// </summary>
        public bool ValidDragSource
        {
            get
            {
                return this.validDragSource;
            }

            set
            {
                if (this.validDragSource != value)
                {
                    this.validDragSource = value;
                    this.OnPropertyChanged("ValidDragSource");
                }
            }
        }

        /// <summary>
        /// Gets is move down is supported
        /// </summary>
        public bool MoveDownEnabled
        {
            get
            {
                return this.moveDownEnabled;
            }

            set
            {
                if (this.moveDownEnabled != value)
                {
                    this.moveDownEnabled = value;
                    this.OnPropertyChanged("MoveDownEnabled");
                }
            }
        }

        /// <summary>
        /// Gets is move up is supported
        /// </summary>
        public bool MoveUpEnabled
        {
            get
            {
                return this.moveUpEnabled;
            }

            set
            {
                if (this.moveUpEnabled != value)
                {
                    this.moveUpEnabled = value;
                    this.OnPropertyChanged("MoveUpEnabled");
                }
            }
        }

        /// <summary>
        /// Gets the status of center view
        /// </summary>
        public bool CenterViewEnabled
        {
            get
            {
                return this.centerViewEnabled;
            }

            set
            {
                if (this.centerViewEnabled != value)
                {
                    this.centerViewEnabled = value;
                    this.OnPropertyChanged("CenterViewEnabled");
                }
            }
        }

        /// <summary>
        /// Gets the status of rotate to
        /// </summary>
        public bool RotateToEnabled
        {
            get
            {
                return this.rotateToEnabled;
            }

            set
            {
                if (this.rotateToEnabled != value)
                {
                    this.rotateToEnabled = value;
                    this.OnPropertyChanged("RotateToEnabled");
                }
            }
        }

        /// <summary>
        /// Gets the status of rotate to visibility
        /// </summary>
        public bool RotateToVisible
        {
            get
            {
                return this.rotateToVisible;
            }

            set
            {
                if (this.rotateToVisible != value)
                {
                    this.rotateToVisible = value;
                    this.OnPropertyChanged("RotateToVisible");
                }
            }
        }

        /// <summary>
        /// Gets the icon control
        /// </summary>
        public Control IconControl
        {
            get
            {
                return this.iconControl;
            }

            set
            {
                if (this.iconControl != value)
                {
                    this.iconControl = value;
                    this.OnPropertyChanged("IconControl");
                }
            }
        }

        public Control StatusIconControl
        {
            get { return this.statusIconControl; }

            set
            {
                if (this.statusIconControl != value)
                {
                    this.statusIconControl = value;
                    this.OnPropertyChanged("StatusIconControl");
                }
            }
        }

        public bool MouseOverTopHalf
        {
            get
            {
                return this.mMouseOverTopHalf;
            }

            set
            {
                this.mMouseOverTopHalf = value;
                this.OnPropertyChanged("MouseOverTopHalf");
            }
        }

        public bool MouseOverBottomHalf
        {
            get
            {
                return this.mMouseOverBottomHalf;
            }

            set
            {
                this.mMouseOverBottomHalf = value;
                this.OnPropertyChanged("MouseOverBottomHalf");
            }
        }

        public bool MouseOverMiddle
        {
            get
            {
                return this.mMouseOverMiddle;
            }

            set
            {
                this.mMouseOverMiddle = value;
                this.OnPropertyChanged("MouseOverMiddle");
            }
        }

        /// <summary>
        /// Gets the job tasks view-model.
        /// </summary>
        /// <value>
        /// The job tasks view-model.
        /// </value>
        public JobTasksViewModel JobTasksViewModel { get; }

        /// <summary>
        /// Gets the export to project command.
        /// </summary>
        /// <value>
        /// The export to project command.
        /// </value>
        public IMapsCommand ExportToProjectCommand
        {
            get
            {
                return this.LayerControlViewModel.ExportToProjectCommand;
            }
        }

        /// <summary>
        /// The four move commands are created in the constructor and forward this.Layer to the
        /// matching LayerControlViewModel move method.
        /// </summary>
        public IMapsCommand MoveToFrontCommand { get; }

        public IMapsCommand MoveDownCommand { get; }

        public IMapsCommand MoveUpCommand { get; }

        public IMapsCommand MoveToBackCommand { get; }

        public bool LayerExists(LayerViewModelBase draggedItem)
        {
            // Tests draggedItem with Contains against the list returned by AllLayers(false).
            return this.LayerControlViewModel.AllLayers<LayerViewModelBase>(false).Contains(draggedItem);
        }

        public void MoveToBack()
        {
            this.LayerControlViewModel.MoveToBack(this.Layer);
        }

        public void MoveUp()
        {
            this.LayerControlViewModel.MoveUp(this.Layer);
        }

        public void MoveDown()
        {
            this.LayerControlViewModel.MoveDown(this.Layer);
        }

        public void MoveToFront()
        {
            this.LayerControlViewModel.MoveToFront(this.Layer);
        }

        public IMapsCommand CenterViewCommand { get; }

        /// <summary>
        /// Does nothing for layers that are not IVisibleLayer; RotateToLayer follows the same rule.
        /// </summary>
        private void CenterView()
        {
            if (this.Layer is IVisibleLayer)
            {
                this.LayerControlViewModel.CenterViewOnLayer((IVisibleLayer)this.Layer, true);
            }
        }

        public IMapsCommand RotateToCommand { get; }

        public void RotateToLayer()
        {
            if (this.Layer is IVisibleLayer)
            {
                this.LayerControlViewModel.RotateToLayer((IVisibleLayer)this.Layer, true);
            }
        }

        public IMapsCommand SplitChannelsCommand { get; }

        public string GetCurrentLayerName()
        {
            // Returns null rather than throwing when Layer is null.
            return this.Layer?.DisplayName;
        }

        #endregion Public Properties

        #region Constructor

        /// <summary>
        /// LayerControlViewModel and Layer must be assigned first, because JobTasksViewModel, the
        /// icon setup and child creation all read them.
        /// </summary>
        protected LayerViewModelBase(LayerControlViewModel layerControlViewModel, ILayer layer)
        {
            this.LayerControlViewModel = layerControlViewModel;
            this.Layer = layer;
            this.JobTasksViewModel = new JobTasksViewModel(this.Layer);

            this.MoveToFrontCommand = new MapsCommand(
                this.MoveToFrontExecute,
                nameof(this.MoveToFrontCommand),
                false);
            this.MoveDownCommand = new MapsCommand(
                this.MoveDownExecute,
                nameof(this.MoveDownCommand),
                false);
            this.MoveUpCommand = new MapsCommand(
                this.MoveUpExecute,
                nameof(this.MoveUpCommand),
                false);
            this.MoveToBackCommand = new MapsCommand(
                this.MoveToBackExecute,
                nameof(this.MoveToBackCommand),
                false);
            this.CenterViewCommand = new MapsCommand(
                this.CenterViewExecute,
                nameof(this.CenterViewCommand),
                false);
            this.RotateToCommand = new MapsCommand(
                x => this.RotateToLayer(),
                nameof(this.RotateToCommand),
                false);
            // Only this command gets a can-execute callback, taken from the owning view-model's
            // CanSplitChannels; Refresh raises its CanExecuteChanged.
            this.SplitChannelsCommand = new MapsCommand(
                this.SplitChannelExecute,
                this.LayerControlViewModel.CanSplitChannels,
                nameof(this.SplitChannelsCommand),
                false);

            // Provider events are hooked before the first icon load; SetLayerIcon is then run
            // synchronously on the application dispatcher so provider-created controls are
            // obtained on the UI thread.
            this.SubscribeToLayerIconEvents();
            Application.Current.Dispatcher.Invoke(this.SetLayerIcon);

            // Stays empty for layers that are not groups; only groups get child nodes and a
            // collection subscription.
            this.Layers = new System.Collections.ObjectModel.ObservableCollection<LayerViewModelBase>();
            if (layer is ILayerGroup)
            {
                // Iterates from last to first, so children are stored in reverse of the group's
                // order: group layers [A, B, C] give Layers [C, B, A]. Layers marked
                // HiddenInTreeview get no node. LayersCollectionChanged relies on this reversed
                // order when inserting.
                for (int i = ((ILayerGroup)layer).Layers.Count - 1; i >= 0; i--)
                {
                    if (((ILayerGroup)layer).Layers[i].HiddenInTreeview)
                    {
                        continue;
                    }
                    var result = FromILayer(layerControlViewModel, ((ILayerGroup)layer).Layers[i]);
                    if (result != null)
                    {
                        this.Layers.Add(result);
                    }
                }
                ((ILayerGroup)layer).Layers.CollectionChanged += this.Layers_CollectionChanged;
            }

            // Both events recompute IsNestedChildSelected; these services outlive the node, so
            // OnDispose must remove the same handlers or the services keep it alive.
            this.SelectionService.SelectedLayersChanged += this.CheckIfNestedLayerSelected;
            this.LayerManagerService.LayerMoved += this.CheckIfNestedLayerSelected;
            this.Layer.PropertyChanged += this.layer_PropertyChanged;
        }

        private void Layers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The event args are captured in a lambda and applied through the base Synchronize
            // call.
            this.Synchronize(() => this.LayersCollectionChanged(e));
        }

        private void LayersCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // A Reset (a cleared collection) carries no item lists, so the children are rebuilt
            // as in the constructor.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Each old child is disposed before clearing so its own event subscriptions are
                // released; the list is copied first and null entries skipped.
                foreach (LayerViewModelBase viewModel in this.Layers.ToList().Where(vm => vm != null))
                {
                    viewModel.Dispose();
                }

                this.Layers.Clear();
                var group = (ILayerGroup)this.Layer;
                // Rebuilds in the same reversed order as the constructor, skipping hidden layers.
                for (int i = group.Layers.Count - 1; i >= 0; i--)
                {
                    if (group.Layers[i].HiddenInTreeview)
                    {
                        continue;
                    }
                    var result = FromILayer(this.LayerControlViewModel, group.Layers[i]);
                    if (result != null)
                    {
                        this.Layers.Add(result);
                    }
                }

                return;
            }

            // Each removed layer's node is found by Find among direct children, removed and
            // disposed; removed layers that had no node, such as hidden ones, are ignored.
            if (e.OldItems != null)
            {
                foreach (ILayer layer in e.OldItems)
                {
                    LayerViewModelBase viewModel = this.Find(layer);
                    if (viewModel != null)
                    {
                        this.Layers.Remove(viewModel);
                        viewModel.Dispose();
                    }
                }
            }

            if (e.NewItems != null && e.NewItems.Count > 0)
            {
                // Group index i maps to tree position Count minus i, clamped at 0. Example: Layers
                // [C, B, A] and X inserted at group index 1 gives position 3 - 1 = 2, so [C, B, X,
                // A], the reverse of [A, X, B, C]. Appending D at index 3 gives position 0. index
                // grows once per inserted node so a batch keeps its order.
                var index = e.NewStartingIndex;
                for (var i = 0; i < e.NewItems.Count; i++)
                {
                    var layer = (ILayer)e.NewItems[i];
                    if (layer.HiddenInTreeview)
                    {
                        continue;
                    }
                    var viewModel = FromILayer(this.LayerControlViewModel, layer);
                    if (viewModel != null)
                    {
                        this.Layers.Insert(this.Layers.Count - index < 0 ? 0 : this.Layers.Count - index, viewModel);
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Shared handler for selection changes and layer moves; it rescans from this node's layer
        /// instead of inspecting the event.
        /// </summary>
        private void CheckIfNestedLayerSelected(object sender, EventArgs eventArgs)
        {
            this.IsNestedChildSelected = this.HasASelectedChildLayer(this.Layer);
        }

        /// <summary>
        /// Recursively checks whether the child layers have been selected or not starting at the level given
        /// </summary>
        /// <param name="layer"> The layer to check </param>
        /// <returns> Boolean if any layer found in the group has been selected </returns>
        private bool HasASelectedChildLayer(ILayer layer)
        {
            // Only descendants count, never the layer passed in; a non-group or an empty group
            // yields false.
            if (!(layer is ILayerGroup))
            {
                return false;
            }

            var layerGroup = (ILayerGroup)layer;
            if (layerGroup.Layers.Count == 0)
            {
                return false;
            }

            // Any stops at the first selected child; otherwise it recurses depth-first into child
            // groups.
            return (layerGroup.Layers.Any(
                child => child.IsSelected || child is ILayerGroup && this.HasASelectedChildLayer(child as ILayerGroup)));
        }

        /// <summary>
        /// Linear search of direct children only, comparing with Layer.Equals; returns null when no
        /// child wraps the layer.
        /// </summary>
        protected LayerViewModelBase Find(ILayer layer)
        {
            foreach (var viewModel in this.Layers)
            {
                if (viewModel.Layer.Equals(layer))
                {
                    return viewModel;
                }
            }

            return null;
        }

        private void SubscribeToLayerIconEvents()
        {
            // Every ILayerIconProvider in the plugin container is subscribed, so every node
            // receives every provider's status events and must filter by layer itself.
            var iconProviders = this.LayerControlViewModel.PluginContainer.GetServices<ILayerIconProvider>();
            foreach (var iconProvider in iconProviders)
            {
                iconProvider.StatusIconChanged += this.Provider_StatusIconChanged;
            }
        }

        private void UnsubscribeFromLayerIconEvents()
        {
            // Providers are resolved again here, so handlers are removed only from the providers
            // GetServices returns at disposal time.
            var iconProviders = this.LayerControlViewModel.PluginContainer.GetServices<ILayerIconProvider>();
            foreach (var iconProvider in iconProviders)
            {
                iconProvider.StatusIconChanged -= this.Provider_StatusIconChanged;
            }
        }

        private void Provider_StatusIconChanged(object sender, LayerEventArgs args)
        {
            var provider = sender as ILayerIconProvider;
            var eventLayer = args.Layer;
            // A fresh adapter is created and compared with the event's layer using ==; only on a
            // match is this node's status icon replaced with the sending provider's control.
            var layer = this.Layer.CreateAdapter();

			if (eventLayer == layer)
			{
				StatusIconControl = provider.GetStatusIconControl(layer);
			}
        }

        protected void SetLayerIcon()
        {
            var layerProviders = this.LayerControlViewModel.PluginContainer.GetServices<ILayerIconProvider>();
            // Both icons are cleared and every provider is asked in order; the last non-null
            // answer wins. Example: P1 returns I1 and P2 returns I2, so IconControl ends as I2; if
            // none answers, both stay null. The two icons are resolved independently.
            this.IconControl = null;
            this.StatusIconControl = null;
            foreach (var provider in layerProviders)
            {
                var result = provider.GetIconControl(this.Layer.CreateAdapter());
                if (result != null)
                {
                    this.IconControl = result;
                }

                var statusResult = provider.GetStatusIconControl(this.Layer.CreateAdapter());
                if (statusResult != null)
                {
                    this.StatusIconControl = statusResult;
                }
            }
        }

        public virtual void Refresh()
        {
            // Dragging needs the LayerReordering permission and dropping needs ChildLayerAdd; both
            // also need IsLicensed, which subclasses override to check a different licence option.
            this.ValidDragSource = (this.Layer.Permissions.HasFlag(LayerPermission.LayerReordering)) &&
                                   this.IsLicensed(this.LicenseService);

            this.ValidDropTarget =
                (this.Layer.Permissions.HasFlag(LayerPermission.ChildLayerAdd)) &&
                this.IsLicensed(this.LicenseService);

            this.MoveUpEnabled = this.LayerControlViewModel.CanMoveUp(this);
            this.MoveDownEnabled = this.LayerControlViewModel.CanMoveDown(this);
            // Centering and rotating are disabled while several layers are selected;
            // RotateToVisible depends only on stage rotation support.
            this.CenterViewEnabled = !this.LayerControlViewModel.IsMultiSelect;
            this.RotateToEnabled = !this.LayerControlViewModel.IsMultiSelect;
            this.RotateToVisible = this.LayerControlViewModel.IsStageRotationSupported();
            this.SplitChannelsCommand.RaiseCanExecuteChanged();
            // These two auto-properties raise no change notification, so bindings see only the
            // values present when they first read them.
            this.IsOfflineViewer = this.LayerControlViewModel.PerseusApplicationInfo.IsOfflineViewer;
            this.IsOfflinePlatform = this.LayerControlViewModel.PerseusApplicationInfo.CurrentPlatform.Equals("Offline");
        }

        public virtual bool IsLicensed(ILicenseService licenseService)
        {
            // Default licence gate for drag and drop; MeasurementLayerViewModel checks
            // MeasuringTool instead.
            return licenseService.GetLicense(LicenseOptionName.LayerAreaOfInterests).IsActivated;
        }

        private void MoveToFrontExecute(object o)
        {
            this.MoveToFront();
        }

        private void MoveDownExecute(object o)
        {
            this.MoveDown();
        }

        private void MoveUpExecute(object o)
        {
            this.MoveUp();
        }

        private void MoveToBackExecute(object o)
        {
            this.MoveToBack();
        }

        private void CenterViewExecute(object o)
        {
            this.CenterView();
        }

        private void SplitChannelExecute(object o)
        {
            this.LayerControlViewModel.SplitChannels();
        }

        #endregion Constructor

        #region Event Handling

        private void layer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Relays the layer's property names as this node's own, except ParentVisible, which
            // becomes Enabled.
            if (e.PropertyName.Equals(nameof(ILayer.ParentVisible)))
            {
                this.OnPropertyChanged(nameof(this.Enabled));
            }
            else
            {
                OnPropertyChanged(e.PropertyName);
            }

            // A permission change re-runs Refresh so drag, drop and move flags follow the new
            // permissions.
            if (e.PropertyName.Equals(nameof(ILayer.Permissions)))
            {
                this.Refresh();
            }
        }
        #endregion Event Handling

        #region IDisposable Support

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Undoes each constructor subscription against the same sources; SelectionService
                // and LayerManagerService are resolved again, so they must return the same
                // instances as at construction.
                this.UnsubscribeFromLayerIconEvents();
                this.SelectionService.SelectedLayersChanged -= this.CheckIfNestedLayerSelected;
                this.LayerManagerService.LayerMoved -= this.CheckIfNestedLayerSelected;

                if (this.Layer != null)
                {
                    this.Layer.PropertyChanged -= this.layer_PropertyChanged;

                    // Remove event from ila/ilg, otherwise things don't get free'd properly
                    if (this.Layer is ILayerGroup slideOrGroup)
                    {
                        slideOrGroup.Layers.CollectionChanged -= this.Layers_CollectionChanged;
                    }
                }
                
                // Check for nulls because they may have been removed from another thread since the WHERE clause was calculated
                foreach (LayerViewModelBase layer in this.Layers.ToList().Where(layer => layer != null))
                {
                    // Each child's OnDispose disposes its own children, so disposing one node
                    // releases its whole subtree.
                    layer.Dispose();
                }
            }
            base.OnDispose(disposing);
        }

        /// <summary>
        /// Each service property resolves through MapsServices on every access instead of caching
        /// the result.
        /// </summary>
        protected ILicenseService LicenseService => MapsServices.GetService<ILicenseService>();

        protected ILayersManagerService LayerManagerService => MapsServices.GetService<ILayersManagerService>();

        protected ISelectionService SelectionService => MapsServices.GetService<ISelectionService>();

        protected IEventAggregator EventAggregator => MapsServices.GetService<IEventAggregator>();
        #endregion IDisposable Support

    }
}
