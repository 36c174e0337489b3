using Rendario.Applications.Perseus.Project;
using Maps.Plugins.DataTypes;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Licensing.Interfaces;
using System;
using System.Linq;
using Maps.Common;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Interfaces;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// Implements the LayerViewModelBase abstract base class.  Represents a layer group with a layer group node in the layer control tree.
    /// </summary>
    public class LayerGroupViewModel : LayerViewModelBase
    {
        /// <summary>
        /// Private data member for DeleteEnabled.
        /// </summary>
        private bool deleteEnabled;

        /// <summary>
        /// Private data member for ImportTileSetEnabled.
        /// </summary>
        private bool importTileSetEnabled;

        /// <summary>
        /// Private data member for the DataImportService property.
        /// </summary>
        private IDataImportService dataImportService;

        /// <summary>
        /// Private data member for the WorkflowService property.
        /// </summary>
        private IWorkflowService workflowService;

        /// <summary>
        /// Gets the workflow service.
        /// </summary>
        private IWorkflowService WorkflowService
        {
            get
            {
                // Each service is fetched on first use and cached, so the constructor and
                // OnDispose reach the same instance; if the lookup returns null, it is tried again
                // on the next access.
                workflowService ??= MapsServices.GetService<IWorkflowService>();
                return workflowService;
            }
        }

        /// <summary>
        /// Gets the import service.
        /// </summary>
        private IDataImportService DataImportService
        {
            get
            {
                dataImportService ??= MapsServices.GetService<IDataImportService>();
                return this.dataImportService;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the AlignLayer command is visible.
        /// </summary>
        public bool AlignLayerVisible
        {
            get
            {
                return LayerGroup.Permissions.HasFlag(LayerPermission.Align) && !this.IsOfflineViewer;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the CopyLayerGroup command is currently visible.
        /// </summary>
        /// <remarks>
        /// Will return false if there is a feature license error.
        /// </remarks>
        public bool CopyLayerGroupVisible
        {
            get
            {
                // Copy visibility needs the feature licence but not a microscope connection;
                // CanCopyLayerGroupCommandExecute needs the connection but not the licence, so the
                // command can show while disabled.
                return (this.LayerGroup.Permissions & LayerPermission.Copy) == LayerPermission.Copy &&
                    this.LicenseService.GetLicense(LicenseOptionName.FeatureLicense).IsActivated;
            }
        }

        /// <summary>
        /// Gets whether the layer group has preview layers.
        /// </summary>
        public bool HasPreviewLayers
        {
            get { return LayerGroupHasPreviewLayers(this.LayerGroup); }
        }

        /// <summary>
        /// Gets a value indicating whether the ImportImage command is currently enabled.
        /// </summary>
        public bool ImportImageEnabled
        {
            get
            {
                // This value is computed on every read and has no backing field, so nothing raises
                // its change except the import and workflow handlers; a change in permissions,
                // licence or multi-select alone does not notify bindings until one of those events
                // fires.
                return (LayerGroup.Permissions & LayerPermission.Save) == LayerPermission.Save &&
                    LicenseService.GetLicense(LicenseOptionName.ImportLicense).IsActivated &&
                    !this.LayerControlViewModel.IsMultiSelect &&
                    !DataImportService.ImportInProgress &&
                    WorkflowService.CanStartWorkflow;
            }
        }

        /// <summary>
        /// Raised when the ImportImageEnabled property changes.
        /// </summary>
        public event EventHandler<bool> ImportImageEnabledChanged;

        /// <summary>
        /// Gets the visibility of the ImportImageCommand
        /// </summary>
        public bool ImportImageVisible
        {
            get
            {
                return LayerGroup.Permissions.HasFlag(LayerPermission.Save) && !this.IsOfflineViewer;
            }
        }

        /// <summary>
        /// Gets whether the ImportTileSetCommand is visible.
        /// </summary>
        public bool ImportTileSetVisible
        {
            get
            {
                return LayerGroup.Permissions.HasFlag(LayerPermission.Save) && !this.IsOfflineViewer;
            }
        }

        /// <summary>
        /// Gets the LayerGroup for this view model.
        /// </summary>
        public LayerGroup LayerGroup
        {
            // If Layer is not a LayerGroup this is null, and every permission check in this class
            // will then throw.
            get { return this.Layer as LayerGroup; }
        }

        /// <summary>
        /// Gets the ClearAlignment command.
        /// </summary>
        public IMapsCommand ClearAlignmentCommand { get; private set; }

        /// <summary>
        /// Gets the ClearPreviews command.
        /// </summary>
        public IMapsCommand ClearPreviewsCommand { get; private set; }

        /// <summary>
        /// Gets the CopyLayerGroup command.
        /// </summary>
        public IMapsCommand CopyLayerGroupCommand { get; private set; }

        /// <summary>
        /// Gets the Delete command.
        /// </summary>
        public IMapsCommand DeleteCommand { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the DeleteCommand is enabled.
        /// </summary>
        public bool DeleteEnabled
        {
            get
            {
                return this.deleteEnabled;
            }

            set
            {
                // The change is raised only when the value actually differs, so repeated calls to
                // Refresh do not flood bindings with notifications.
                if (this.deleteEnabled != value)
                {
                    this.deleteEnabled = value;
                    this.OnPropertyChanged("DeleteEnabled");
                }
            }
        }

        /// <summary>
        /// Gets the ImportImage command
        /// </summary>
        public IMapsCommand ImportImageCommand { get; private set; }

        /// <summary>
        /// Gets the ImportTileSetCommand
        /// </summary>
        public IMapsCommand ImportTileSetCommand { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the ImportTileSetCommand is enabled.
        /// </summary>
        public bool ImportTileSetEnabled
        {
            get
            {
                return this.importTileSetEnabled;
            }
            private set
            {
                if (this.importTileSetEnabled != value)
                {
                    this.importTileSetEnabled = value;
                    this.OnPropertyChanged("ImportTileSetEnabled");
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the LayerGroupViewModel class.
        /// </summary>
        /// <param name="layerControlViewModel">The parent LayerControlViewModel.</param>
        /// <param name="group">The LayerGroup object for this group.</param>
        public LayerGroupViewModel(LayerControlViewModel layerControlViewModel, LayerGroup group)
            : base(layerControlViewModel, group)
        {
            this.ImportImageCommand = new MapsCommand(delegate(object _) { this.ImportImage(); }, "ImportImageCommand", false);
            this.DeleteCommand = new MapsCommand(delegate(object _) { this.Delete(); }, "DeleteCommand", false);
            this.ImportTileSetCommand = new MapsCommand(delegate(object _) { this.ImportTileSet(); }, "ImportTileSetCommand", false);
            this.CopyLayerGroupCommand = new MapsCommand(delegate (object _) { this.CopyLayerGroup(); }, CanCopyLayerGroupCommandExecute, "CopyLayerGroupCommand", false);
            this.ClearPreviewsCommand = new MapsCommand(delegate (object _) { this.ClearPreviews(); }, CanClearPreviewsCommandExecute, "ClearPreviewsCommand", false);
            this.ClearAlignmentCommand = new MapsCommand(delegate(object _) { this.ClearAlignment(this.LayerGroup); }, () => CheckAlignment(this.LayerGroup), "ClearAlignmentCommand", false);

            this.Refresh();

            // Subscriptions are made after Refresh, and OnDispose removes the same three handlers;
            // a handler added here without a matching removal there keeps this view model alive
            // through the service's event list after the node is gone.
            this.DataImportService.ImportInProgressChanged += new EventHandler<bool>(this.DataImportService_ImportInProgressChanged);

            this.WorkflowService.WorkflowStarted += new EventHandler(WorkflowService_WorkflowStatusChanged);
            this.WorkflowService.WorkflowEnded += new EventHandler(WorkflowService_WorkflowStatusChanged);
        }

        /// <summary>
        /// Disposes this object.
        /// </summary>
        /// <param name="disposing">Whether the object is disposing.</param>
        /// <remarks>
        /// This method is only meant to be called by Dispose or the destructor.
        /// All objects used by this object should have Dispose called on it in here and then have been removed as event listeners, delegate consumers, etc.
        /// If that object is required again, it can be recreated if needed.
        /// </remarks>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.DataImportService.ImportInProgressChanged -= this.DataImportService_ImportInProgressChanged;

                this.WorkflowService.WorkflowStarted -= this.WorkflowService_WorkflowStatusChanged;
                this.WorkflowService.WorkflowEnded -= this.WorkflowService_WorkflowStatusChanged;
            }
            base.OnDispose(disposing);
        }

        /// <summary>
        /// Determines whether the layer group, or any children, can be aligned with the specified alignmentType.
        /// </summary>
        /// <param name="alignmentType">The alignment type to check.</param>
        /// <returns>True if this layer can be aligned with the specified alignmentType, false if not.</returns>
        public override bool? CanAlign(AlignmentType alignmentType)
        {
            return this.CanAlignChildren(alignmentType);
        }

        /// <summary>
        /// Determines whether the layer group, or any children, can be aligned with the specified alignmentType.
        /// </summary>
        /// <param name="alignmentType">The alignment type to check.</param>
        /// <returns>True/false if all VisibleLayers can be aligned with the specified alignmentType, null if there are no VisibleLayers at or below this group.</returns>
        protected bool? CanAlignChildren(AlignmentType alignmentType)
        {
            // An empty group returns null, meaning no answer, so a parent can tell an empty group
            // from one whose children refuse alignment. A child that returns null does not make
            // the group false; for example, children returning null and true give true.
            if (this.Layers.Count == 0)
            {
                return null;
            }

            foreach (var layer in this.Layers)
            {
                var canAlign = layer.CanAlign(alignmentType);
                if (canAlign == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Implements the Delete command.
        /// </summary>
        public void Delete()
        {
            this.LayerControlViewModel.RemoveSelectedLayers();
        }

        /// <summary>
        /// Implements the ImportImage command.
        /// </summary>
        public void ImportImage()
        {
            // Imports as the layer panel's import image does; the images go into the group of the
            // current layer.
            this.LayerControlViewModel.ImportImage(Common.EventAggregatorTypes.ImporterType.SingleImage, null);
        }

        /// <summary>
        /// Implements the ImportTileSet command.
        /// </summary>
        public void ImportTileSet()
        {
            this.LayerControlViewModel.ImportTileSet(this.LayerGroup);
        }

        /// <summary>
        /// Updates the view model.
        /// </summary>
        public sealed override void Refresh()
        {
            base.Refresh();

            // ImportTileSetEnabled and DeleteEnabled are snapshots taken here, so they go stale
            // until Refresh is called again. ImportTileSetEnabled checks the feature licence and
            // the microscope connection, while ImportImageEnabled checks the import licence and
            // the import and workflow state.
            this.ImportTileSetEnabled = this.LayerGroup.Permissions.HasFlag(LayerPermission.Save) &&
                this.LicenseService.GetLicense(LicenseOptionName.FeatureLicense).IsActivated &&
                !this.LayerControlViewModel.IsMultiSelect &&
                this.LayerControlViewModel.MicroscopeManager.IsConnected;

            this.DeleteEnabled = this.LayerControlViewModel.RemoveEnabled &&
                this.LayerGroup.Permissions.HasFlag(LayerPermission.Delete);

            this.ValidDropTarget = this.LayerGroup.Permissions.HasFlag(LayerPermission.Save);
            // The copy and clear-previews commands have can-execute predicates, so they are asked
            // to re-query here; the clear-alignment command is not, so its enabled state is
            // re-read only when the command itself is re-queried.
            this.CopyLayerGroupCommand.RaiseCanExecuteChanged();
            this.ClearPreviewsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Determines whether the ClearPreviews command can execute.
        /// </summary>
        /// <returns>True if it can execute; else false.</returns>
        private bool CanClearPreviewsCommandExecute()
        {
            return !this.LayerControlViewModel.IsMultiSelect &&
                this.LicenseService.GetLicense(LicenseOptionName.FeatureLicense).IsActivated;
        }

        /// <summary>
        /// Determines whether the CopyLayerGroup command can execute.
        /// </summary>
        /// <returns>True if it can execute; else false.</returns>
        private bool CanCopyLayerGroupCommandExecute()
        {
            return LayerGroup.Permissions.HasFlag(LayerPermission.Copy) &&
                !this.LayerControlViewModel.IsMultiSelect &&
                this.LayerControlViewModel.MicroscopeManager.IsConnected;
        }

        /// <summary>
        /// Checks the layer group to see if a layer is aligned.
        /// </summary>
        /// <param name="layerGroup">Layer group to check.</param>
        /// <returns>True if a layer is aligned.</returns>
        /// <remarks>Function will return false if it finds a layer that is neither a layer group nor a visible layer.</remarks>
        private bool CheckAlignment(LayerGroup layerGroup)
        {
            // Nested groups are searched in full unless a layer with transform history is found
            // first, which returns true at once. A layer that is neither a group nor a visible
            // layer ends the scan and returns false, even when a sibling group earlier in the list
            // already set result to true.
            bool result = false;
            foreach (var layer in layerGroup.Layers)
            {
                if (layer is LayerGroup)
                {
                    // If result is already true, the short-circuit skips the recursive call, so
                    // later nested groups are not searched.
                    result = result || CheckAlignment((LayerGroup)layer);
                }
                else if (layer is VisibleLayerBase)
                {
                    if ((layer as VisibleLayerBase).TransformHistory.Count > 0)
                    {
                        return true;
                    }
                }
                else 
                {
                    return false;
                }
            }
            return result;
        }

        /// <summary>
        /// Clears the alignment from a Layer Group.
        /// </summary>
        /// <param name="layerGroup">Layer Group.</param>
        private void ClearAlignment(LayerGroup layerGroup)
        {
            // Any layer that is neither a group nor a visible layer is skipped here, whereas
            // CheckAlignment stops at such a layer. ClearAlignment can therefore clear layers that
            // CheckAlignment never reached.
            foreach (var layer in layerGroup.Layers)
            {
                if (layer is LayerGroup)
                {
                    ClearAlignment(layer as LayerGroup);
                }
                else if (layer is VisibleLayerBase)
                {
                    if ((layer as VisibleLayerBase).TransformHistory.Count > 0)
                    {
                        (layer as VisibleLayerBase).TransformHistory.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Clears the previews of all PreviewLayers in this group.
        /// </summary>
        private void ClearPreviews()
        {
            // The child list is copied before the loop so the iteration does not depend on the
            // live collection while each layer clears its preview.
            var layers = this.Layers.ToList();
            foreach (var layer in layers)
            {
                // clear preview in preview layer, if found
                var previewViewModel = layer as PreviewLayerViewModel;
                // A preview layer has no child layers handled here, so the loop moves to the next
                // layer. Any other layer is recursed into only if it is a group view model; any
                // other type is ignored.
                if (previewViewModel != null)
                {
                    previewViewModel.ClearPreview();
                    continue;
                }

                // clear previews in child entities
                (layer as LayerGroupViewModel)?.ClearPreviews();
            }
        }

        /// <summary>
        /// Implements the CopyLayerGroup command.
        /// </summary>
        private void CopyLayerGroup()
        {
            // The waiting dialog stays open for the whole synchronous copy and closes when the
            // using block ends, even if the copy throws.
            using (this.DialogService.ShowWaitingDialog("Please wait", "Copying group..."))
            {
                this.LayerControlViewModel.CopyLayerGroup(this.LayerGroup);
            }
        }

        /// <summary>
        /// Handles the DataImportService.ImportInProgressChanged event.
        /// </summary>
        /// <param name="sender">The sender of this event.</param>
        /// <param name="e">The EventArgs for this event.</param>
        private void DataImportService_ImportInProgressChanged(object sender, bool e)
        {
            // ImportInProgressChanged may be raised off the UI thread, so the property change and
            // the ImportImageEnabledChanged event are queued through the dispatcher;
            // ImportImageEnabled is read again when the queued work runs, so listeners get the
            // state at that moment rather than the event's argument.
            this.DispatcherService.BeginInvoke(() =>
            {
                this.OnPropertyChanged("ImportImageEnabled");
                this.ImportImageEnabledChanged?.Invoke(this, this.ImportImageEnabled);
            });
        }

        /// <summary>
        /// Checks for child containing PreviewLayer type.
        /// </summary>
        /// <param name="group">To search.</param>
        /// <returns>True if any child layer is of type PreviewLayer.</returns>
        private bool LayerGroupHasPreviewLayers(LayerGroup group)
        {
            // The search is depth-first over the model layers, not the view models, and it stops
            // at the first preview layer found; an empty group returns false.
            foreach (var layer in group.Layers)
            {
                if (layer is PreviewLayer)
                {
                    return true;
                }

                var childGroup = layer as LayerGroup;
                if (childGroup != null && LayerGroupHasPreviewLayers(childGroup))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Handles the Workflow Started and Completed events.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">EventArgs.</param>
        private void WorkflowService_WorkflowStatusChanged(object sender, EventArgs e)
        {
            // Unlike the import handler, this raises the change on the thread that raised
            // WorkflowStarted or WorkflowEnded, with no dispatcher hop.
            this.OnPropertyChanged("ImportImageEnabled");
            this.ImportImageEnabledChanged?.Invoke(this, this.ImportImageEnabled);
        }
    }
}
