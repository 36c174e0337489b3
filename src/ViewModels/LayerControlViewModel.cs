/*
 * Backs the layer tree panel. It mirrors the current project's layer groups as LayerGroupViewModel
 * objects and keeps the selection, current layer, lock state and command enable flags in step with
 * services resolved through MapsServices. It also carries out tree actions: adding, removing,
 * exporting, aligning, splitting, reordering and drag-and-drop of layers. Events from the
 * selection service, job director, project watcher, lock service, viewer and workflow service are
 * routed into UpdateState, which recomputes the flags and re-queries command CanExecute. Confirmed
 * deletions are queued in layersToDelete and run by a BackgroundWorker, whose completion handler
 * selects a neighbouring layer. A project change unhooks the old LayerGroups collection and
 * rebuilds the view models, and OnDispose unhooks the handlers.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Imaging.RawImage.Base;
using Rendario.Types;
using GongSolutions.Wpf.DragDrop;
using Maps.Common;
using Maps.Common.EventAggregatorTypes;
using Maps.Common.Extensions;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Types;
using Maps.Configuration;
using Maps.Licensing.Interfaces;
using Maps.Plugins;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Logging;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using static Maps.Plugins.Data.Adapters;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using Maps.UI.ViewModels.Messages;
using Maps.UI.ViewModels.Utility;
using Maps.UI.Views;
using Maps.UsageTracking;
using Rendario.Applications.Perseus.Base.Types;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Maps.Common.Resources;
using Maps.Common.Types.DataImport;
using Maps.UI.ViewModels.LayerControlViewModels;
using Maps.UI.ViewModels.LayerSelection;
using Maps.Plugins.Interfaces.Services.DataImportService.Exceptions;
using WpfTranslationLibrary;
using UnifiedUI.Utils;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Implements IDropTarget so that the tree's drag-and-drop behaviour calls DragOver and Drop
    /// here. It implements IHandle&lt;ImageImportPrompt&gt; so that prompts published on the event
    /// aggregator reach Handle once the constructor has subscribed this instance.
    /// </summary>
    public sealed class LayerControlViewModel : ViewModelBase, IDropTarget, ILayerDependant, IHandle<ImageImportPrompt>
    {
        #region Private Fields

        private readonly ImageImportViewModel imageImportViewModel;
        private readonly IImagePyramidManager imagePyramidManager;
        private readonly IStitchManager stitchManager;
        private readonly IPerseusApplicationInfo perseusApplicationInfo;
        private readonly IAcquisitionJobDirector acquisitionJobDirector;
        private readonly IProcessingJobDirector processingJobDirector;
        private readonly IPluginContainer pluginContainer;


        /// <summary>
        /// Backing fields for the lazily resolved service properties below. Each stays null until
        /// its property is first read, and then holds whatever MapsServices returned.
        /// </summary>
        private IEventAggregator eventAggregator;
        private IHistogramService histogramService;
        private ILayerLockService layerLockService;
        private ILayersManagerService layersManagerService;
        private ILicenseService licenseService;
        private IProjectManagerService projectManagerService;
        private ISelectionService selectionService;
        private ISelectionServiceHandler selectionServiceHandler;
        private IStitchingService stitchingService;
        private ISystemLockService systemLockService;
        private readonly ITileLayerService tileLayerService;
        private IEnumerable<ITileLayerManager> tileLayerManagerList;
        private IWorkflowService workflowService;
        private readonly IConfigurationService configurationService;
        private readonly IConfigurationProvider configurationProvider;
        private IDataImportService dataImportService;
        /// <summary>
        /// Backing field for CurrentLayer. UpdateState and OnDispose read it directly, while the
        /// CurrentLayer setter moves the IsCurrent flag and the event subscriptions from the old
        /// value to the new one.
        /// </summary>
        private LayerViewModelBase currentLayer;
        private bool removeEnabled;
        private bool currentLayerLocked;
        private bool exportToProjectEnabled;
        private bool addGroupEnabled;
        /// <summary>
        /// Set from RefreshSelection when more than one layer is selected. It switches
        /// RemoveSelectedLayers to the batch path and disables moving, squaring up and driving to a
        /// layer.
        /// </summary>
        private bool isMultiSelect;
        private ViewModelBase hitLayer;
        private string fineAlignToolTip;
        private string alignToolTip;
        private readonly MultiChannelCorrelationViewModel multiChannelCorrelationViewModel;
        /// <summary>
        /// Only declared here; nothing in this class reads or writes it.
        /// </summary>
        private ChannelDefinitionLineViewModel selectedChannel;

        /// <summary>
        /// Created in Splitter_Started and closed in Splitter_Finished, so those two handlers rely
        /// on the splitter raising Started before Finished.
        /// </summary>
        private IProgressDialogViewModel<IProgressContentViewModel> splitterDialog;
        /// <summary>
        /// Shared between ShowRemoveMessage and CloseRemoveMessage under workLock. Null means no
        /// delete progress dialog is open.
        /// </summary>
        private IProgressDialogViewModel<IProgressContentViewModel> removeWorkingDialog;

        /// <summary>
        /// Not cached: every read asks MapsServices again, so a replaced IProjectService
        /// registration is picked up on the next access.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private IRevulyticsService revulyticsService => MapsServices.GetService<IRevulyticsService>();

        public ScanRotationViewModel ScanRotationViewModel { get; }

        public TileSetTemplatesViewModel TileSetTemplatesViewModel { get; }

        public ActiveTemplateViewModel ActiveTemplateViewModel { get; }

        public ZStackBrowserViewModel ZStackBrowserViewModel { get; }

        /// <summary>
        /// Resolved once and cached. If the lookup returns null it is repeated on the next read,
        /// and the constructor's null-conditional Subscribe then skips subscribing.
        /// </summary>
        public IEventAggregator EventAggregator => eventAggregator ?? (eventAggregator = MapsServices.GetService<IEventAggregator>());

        private IHistogramService HistogramService => histogramService ?? (histogramService = MapsServices.GetService<IHistogramService>());

        private ILayerLockService LayerLockService => layerLockService ?? (layerLockService = MapsServices.GetService<ILayerLockService>());

        private ILayersManagerService LayersManagerService => layersManagerService ?? (layersManagerService = MapsServices.GetService<ILayersManagerService>());

        private ILicenseService LicenseService => licenseService ?? (licenseService = MapsServices.GetService<ILicenseService>());

        private IProjectManagerService ProjectManagerService => projectManagerService ?? (projectManagerService = MapsServices.GetService<IProjectManagerService>());

        private ISelectionService SelectionService => selectionService ?? (selectionService = MapsServices.GetService<ISelectionService>());

        private ISelectionServiceHandler SelectionServiceHandler => selectionServiceHandler ?? (selectionServiceHandler = MapsServices.GetService<ISelectionServiceHandler>());

        private IStitchingService StitchingService => stitchingService ?? (stitchingService = MapsServices.GetService<IStitchingService>());

        private ISystemLockService SystemLockService => systemLockService ?? (systemLockService = MapsServices.GetService<ISystemLockService>());

        /// <summary>
        /// Caches the enumerable returned by GetServices. Whether later registrations show up
        /// depends on what that call returns.
        /// </summary>
        private IEnumerable<ITileLayerManager> TileLayerManagerList => tileLayerManagerList ?? (tileLayerManagerList = MapsServices.GetServices<ITileLayerManager>());

        private IWorkflowService WorkflowService => workflowService ?? (workflowService = MapsServices.GetService<IWorkflowService>());

        private IDataImportService DataImportService => dataImportService ?? (dataImportService = MapsServices.GetService<IDataImportService>());

        #endregion

        public IProjectService ProjectManager
        {
            get { return projectService; }
        }

        public IMicroscopeManager MicroscopeManager { get; }

        public IPerseusApplicationInfo PerseusApplicationInfo
        {
            get
            {
                return perseusApplicationInfo;
            }
        }

        public IPluginContainer PluginContainer
        {
            get
            {
                return pluginContainer;
            }
        }

        public IAcquisitionJobDirector AcquisitionJobDirector
        {
            get
            {
                return acquisitionJobDirector;
            }
        }

        public IProcessingJobDirector ProcessingJobDirector
        {
            get
            {
                return processingJobDirector;
            }
        }


        public IProjectWatcher ProjectWatcher { get; }

        /// <summary>
        /// Runs RemoveWorker_DoWork off the UI thread. RunWorkerCompleted hands the outcome to
        /// RemoveWorkerCompleted through Synchronize.
        /// </summary>
        private readonly BackgroundWorker removeWorker = new BackgroundWorker();
        /// <summary>
        /// Filled on the UI thread by RemoveMultiSelectedLayers or RemoveLayerInternal, read by the
        /// worker, and cleared either on cancel or in RemoveWorkerCompleted. This lets the next
        /// deletion start with an empty list.
        /// </summary>
        private readonly List<LayerViewModelBase> layersToDelete = new List<LayerViewModelBase>();
        /// <summary>
        /// Guards creation, text updates and closing of removeWorkingDialog.
        /// </summary>
        private readonly object workLock = new object();

        public LayerControlViewModel(IImagePyramidManager imagePyramidManager,
                                     IPerseusApplicationInfo mapsApplicationInfo,
                                     IMicroscopeManager microscopeManager,
                                     IStitchManager stitchManager,
                                     ViewerControlViewModel mainViewerViewModel,
                                     MultiChannelCorrelationViewModel multiChannelCorrelationViewModel,
                                     ScanRotationViewModel scanRotationViewModel,
                                     ZStackBrowserViewModel zStackBrowserViewModel,
                                     ImageImportViewModel imageImportViewModel,
                                     IProcessingJobDirector processingJobDirector,
                                     IAcquisitionJobDirector acquisitionJobDirector,
                                     IPluginContainer pluginContainer,
                                     IProjectWatcher projectWatcher)
        {

            // The order below matters: the template view models need the tile layer manager and
            // microscope manager, the commands must exist before RemoveEnabled is assigned because
            // its setter raises their CanExecuteChanged, and the event hooks come last.
            this.imagePyramidManager = imagePyramidManager;
            this.perseusApplicationInfo = mapsApplicationInfo;
            MicroscopeManager = microscopeManager;
            this.stitchManager = stitchManager;
            // Subscribes this instance so that ImageImportPrompt messages are delivered to Handle.
            EventAggregator?.Subscribe(this);
            tileLayerService = MapsServices.GetService<ITileLayerService>();
            configurationService = MapsServices.GetService<IConfigurationService>();
            configurationProvider = MapsServices.GetService<IConfigurationProvider>();

            // The plugin container's current tile layer manager is shared by
            // ActiveTemplateViewModel and TileSetTemplatesViewModel, so both templates work
            // against the same manager.
            ITileLayerManager tileLayerManager = pluginContainer.GetCurrentService<ITileLayerManager>();

            ActiveTemplateViewModel = new ActiveTemplateViewModel(tileLayerManager, microscopeManager);

            ViewerControlViewModel = mainViewerViewModel;
            this.multiChannelCorrelationViewModel = multiChannelCorrelationViewModel;
            ScanRotationViewModel = scanRotationViewModel;
            TileSetTemplatesViewModel = new TileSetTemplatesViewModel(tileLayerManager, microscopeManager);
            ZStackBrowserViewModel = zStackBrowserViewModel;
            this.imageImportViewModel = imageImportViewModel;
            this.acquisitionJobDirector = acquisitionJobDirector;
            this.processingJobDirector = processingJobDirector;
            this.pluginContainer = pluginContainer;
            ProjectWatcher = projectWatcher;

            // Any change to the selected layers is routed through RefreshSelection, which
            // recomputes IsMultiSelect and then all enable flags.
            SelectionService.SelectedLayersChanged += new EventHandler(SelectionService_SelectedLayersChanged);

            // Commands given a CanExecute delegate (AddTiles, Remove, ClearSquaresDetected,
            // ExportToProject, Align, FineAlign) are re-queried through RaiseCanExecuteChanged
            // from property setters and refresh helpers. AddGroup, SelectItems, DeselectItems,
            // ImportTileSet and ImportImage get no CanExecute delegate.
            AddTilesCommand = new MapsCommand(_ => AddTiles(), () => CanAddTiles, "AddTilesCommand");
            AddGroupCommand = new MapsCommand(_ => AddLayerGroup(), "AddGroupCommand");
            RemoveCommand = new MapsCommand(_ => RemoveSelectedLayers(), () => RemoveEnabled, "RemoveCommand");
            ClearSquaresDetectedCommand = new MapsCommand(_ => RemoveGridLayer(), () => RemoveEnabled, "ClearSquaresDetectedCommand");
            ExportToProjectCommand = new MapsCommand(_ => ExportSelectedLayersToProject(), () => ExportToProjectEnabled, "ExportToProjectCommand");
            SelectItemsCommand = new MapsCommand(param => SelectItems(param as ItemSelectArgs), "SelectItemsCommand");
            // Passes a null selected item, which SelectItems turns into an empty layer list before
            // applying the mode flags.
            DeselectItemsCommand = new MapsCommand(_ => SelectItems(new ItemSelectArgs(null, true, false, false, true, false)), "DeselectItemsCommand");
            // The command parameter is cast to String and handed to AlignCommandParameters.Parse,
            // so the binding must supply a string. A null parameter reaches Parse as null, and
            // AlignSelectedLayers then falls back to one alignment point if Parse returns null.
            AlignCommand = new MapsCommand(param => AlignSelectedLayers(AlignCommandParameters.Parse((String)param)), CanAlignSelectedLayers, "AlignCommand");
            FineAlignCommand = new MapsCommand(_ => FineAlignSelectedLayers(), CanFineAlignSelectedLayers, "FineAlignCommand");
            // Reads CurrentLayer at execution time. With no current layer the target group is
            // null, and ImportGrid receives that null.
            ImportTileSetCommand = new MapsCommand(_ => ImportTileSet(CurrentLayer?.Layer), "ImportTileSetCommand");
            ImportImageCommand = new MapsCommand(_ => ImportImage(ImporterType.SingleImage, null), "ImportImageCommand");

            // Both conditions are needed: with no open project, or an open project with no groups,
            // nothing is selected at start-up.
            if (projectService.CurrentProject != null
                && (projectService.CurrentProject.LayerGroups.Count > 0))
            {
                //Select the first layer group if possible
                SelectionServiceHandler.Select(projectService.CurrentProject.LayerGroups[0], false);
            }

            // Builds the view models and hooks the project's LayerGroups.CollectionChanged, so
            // later additions and removals update the tree incrementally.
            PopulateLayerGroups();
            // Adding groups needs an open project and an activated SaveToProject license. Here and
            // in ProjectManager_CurrentProjectChanged, RemoveEnabled is also gated by
            // AddGroupEnabled, while UpdateState recomputes RemoveEnabled from CanRemove alone.
            AddGroupEnabled = projectService.CurrentProject != null && LicenseService.GetLicense(LicenseOptionName.SaveToProject).IsActivated;
            RemoveEnabled = AddGroupEnabled && CanRemove();
            AcquisitionJobDirector.QueuedJobsChanged += new EventHandler(JobDirector_QueuedJobsChanged);
            AcquisitionJobDirector.StateChanged += new EventHandler(JobDirector_StateChanged);
            ProjectManager.CurrentProjectChanged += new EventHandler<CurrentProjectChangedEventArgs>(ProjectManager_CurrentProjectChanged);
            ProjectWatcher.CurrentLayerChanged += new EventHandler(ProjectWatcher_CurrentLayerChanged);
            removeWorker.DoWork += new DoWorkEventHandler(RemoveWorker_DoWork);
            removeWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RemoveWorker_RunWorkerCompleted);
            LayerLockService.LockChanged += LayerLockService_LockChanged;
            ViewerControlViewModel.PropertyChanged += ViewerControlViewModel_PropertyChanged;
            WorkflowService.PropertyChanged += WorkflowService_PropertyChanged;
        }


        private void ViewerControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only AddTilesEnabled matters, because it feeds CanAddTiles. The refresh is queued on
            // the dispatcher, so the command re-query runs on the dispatcher thread whichever
            // thread raised the change.
            if (e.PropertyName == nameof(ViewerControlViewModel.AddTilesEnabled)) DispatcherService.BeginInvoke(RefreshCommandCanExecuteStates);
        }

        private void LayerLockService_LockChanged(object sender, LockChangedEventArgs e)
        {
            // Lock changes for layers other than the current one are ignored here. Their lock
            // state is read fresh by CanRemove and CanExportLayerToProject whenever UpdateState
            // runs for another reason.
            if (CurrentLayer?.Layer != null && e.Key == CurrentLayer.Layer.Guid)
            {
                UpdateState();
            }
        }

        private void JobDirector_StateChanged(object sender, EventArgs e)
        {
            // Any acquisition job state change re-evaluates all enable flags and the alignment
            // commands through UpdateState.
            UpdateState();
        }

        private void JobDirector_QueuedJobsChanged(object sender, EventArgs e)
        {
            // A change in the queued acquisition jobs triggers the same full recomputation as a
            // state change.
            UpdateState();
        }

        private void WorkflowService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // CanStartWorkflow is the first check in CanAlignSelectedLayers, so only that property
            // re-queries the two alignment commands.
            if (e.PropertyName == nameof(IWorkflowService.CanStartWorkflow)) DispatcherService.BeginInvoke(RefreshAlignmentCommands);
        }

        private void RefreshAlignmentCommands()
        {
            // Raising CanExecuteChanged makes the UI call CanAlignSelectedLayers and
            // CanFineAlignSelectedLayers again. These also overwrite AlignToolTip and
            // FineAlignToolTip as a side effect.
            AlignCommand.RaiseCanExecuteChanged();
            FineAlignCommand.RaiseCanExecuteChanged();
        }

        private void ProjectWatcher_CurrentLayerChanged(object sender, EventArgs e)
        {
            // Layers hidden in the tree have no visible row, so the walk climbs parents until it
            // finds a visible one. Example: the project's current layer L is hidden and sits under
            // a visible group G, so CurrentLayer becomes G's view model. If no visible ancestor
            // exists, newVm ends null and CurrentLayer is cleared.
            Asynchronize(() =>
            {
                //Find the highest layer that isn't hidden and set it to the current LayerControlViewModel
                var newVm = projectService.CurrentProject.CurrentLayer;
                while (newVm != null && newVm.HiddenInTreeview)
                {
                    newVm = projectService.CurrentProject.FindParentLayer(newVm);
                }
                CurrentLayer = FindViewModel(newVm);
            });
        }

        private void SelectionService_SelectedLayersChanged(object sender, EventArgs e)
        {
            // Deferred through Asynchronize so that IsMultiSelect and the enable flags are
            // recomputed after each selection change.
            Asynchronize(RefreshSelection);
        }

        /// <summary>
        /// A public delegate field, not an event. Callers can add handlers with += or replace every
        /// handler with =, and OnSelectedItemsChanged invokes whatever is assigned, with this
        /// instance as sender.
        /// </summary>
        public EventHandler<ItemSelectArgs> SelectedItemsChanged;

        private void OnSelectedItemsChanged(ItemSelectArgs param)
        {
            SelectedItemsChanged?.Invoke(this, param);
        }

        /// <summary>
        /// Turns the tree's selection arguments into a list of ILayer, applies it to the selection
        /// service according to the ContextMenu, RangeMode or AddMode flags (checked in that
        /// order), then publishes a SelectChannel message if a channel line was involved. It does
        /// nothing at all when no project is open, including raising SelectedItemsChanged.
        /// </summary>
        private void SelectItems(ItemSelectArgs param)
        {
            if (projectService.CurrentProject != null)
            {
                SelectChannel selectChannelMessage = null;
                IList<ILayer> layersToSelect = new List<ILayer>();

                // A list can mix row types. A layer row contributes its layer. A channel line
                // contributes the visible layer that shows that channel, if there is one. A
                // channel group line contributes the layer of its parent view model. Other object
                // types in the list are skipped.
                if (param.SelectedItem is IList<object> items)
                {
                    foreach (var item in items)
                    {
                        if (item is LayerViewModelBase vm)
                        {
                            layersToSelect.Add(vm.Layer);
                        }
                        else if (item is ChannelDefinitionLineViewModel channelVM)
                        {
                            // Overwritten for every channel line, so when several channels are in
                            // the list only the last one is published.
                            selectChannelMessage = new SelectChannel { ChannelGuid = channelVM.Id };

                            // Select the corresponding layer group / holder
                            ILayer visibleLayer = projectService.CurrentProject.FindVisibleLayerByChannel(channelVM.Id);
                            if (visibleLayer != null)
                            {
                                layersToSelect.Add(visibleLayer);
                            }
                        }
                        else if (item is ChannelGroupDefinitionLineViewModel holderChannelGroupVM)
                        {
                            layersToSelect.Add(holderChannelGroupVM.Parent.Layer);
                        }
                    }
                }
                else if (param.SelectedItem is ILayer layer)
                {
                    layersToSelect.Add(layer);
                }
                else if (param.SelectedItem == null)
                {
                    // A null item leaves the list empty. In the default mode Select then receives
                    // an empty list; in AddMode the loop body never runs and no selection call is
                    // made.
                    layersToSelect.Clear();
                }
                else if (param.SelectedItem is LayerViewModelBase singleLayerViewModel)
                {
                    layersToSelect.Add(singleLayerViewModel.Layer);
                }

                if (param.ContextMenu)
                {
                    // Right-clicking keeps the existing selection when any of the clicked layers
                    // is already selected, and otherwise replaces the selection. Example: with A
                    // and B selected, right-clicking B keeps A and B, while right-clicking C
                    // selects only C.
                    bool noneSelected = true;
                    foreach (ILayer selectedLayer in layersToSelect)
                    {
                        if (SelectionServiceHandler.SelectedLayers.Contains(selectedLayer))
                        {
                            noneSelected = false;
                            break;
                        }
                    }
                    if (noneSelected)
                    {
                        SelectionServiceHandler.Select(layersToSelect);
                    }
                }
                else if (param.RangeMode)
                {
                    // Range mode hands the whole list to the one-argument ChangeSelection
                    // overload, so extending a range is handled by the selection service.
                    SelectionServiceHandler.ChangeSelection(layersToSelect);
                }
                else if (param.AddMode)
                {
                    // Add mode toggles each clicked layer: already-selected layers go to the
                    // unselect list and the others to the select list.
                    List<ILayer> layersToSelectAdditively = new List<ILayer>();
                    List<ILayer> layersToUnselect = new List<ILayer>();
                    foreach (ILayer layerToSelect in layersToSelect)
                    {
                        if (layerToSelect.IsSelected)
                        {
                            layersToUnselect.Add(layerToSelect);
                        }
                        else
                        {
                            layersToSelectAdditively.Add(layerToSelect);
                        }
                        // Called after every item with the lists built so far. With items X
                        // (selected) and Y (not selected), the calls are ([], [X]) and then ([Y],
                        // [X]).
                        SelectionServiceHandler.ChangeSelection(layersToSelectAdditively, layersToUnselect);
                    }
                }
                else
                {
                    SelectionServiceHandler.Select(layersToSelect);
                }

                if (selectChannelMessage != null)
                {
                    // Published after the selection calls above. Subscribers therefore get the
                    // channel message after the layer selection has been requested.
                    EventAggregator.PublishOnCurrentThread(selectChannelMessage);
                }

                OnSelectedItemsChanged(param);
            }
        }

        private void RefreshCommandCanExecuteStates()
        {
            AddTilesCommand.RaiseCanExecuteChanged();
        }

        private void UpdateState()
        {
            // Recomputes every derived flag in one place. Lock state, removability, exportability,
            // the import visibility and enable properties, the current layer's own refresh and the
            // alignment command states are all updated together, so callers only need to call this
            // method.
            Asynchronize(() =>
            {
                // A layer with no lock entry in LayerLockService counts as unlocked, and so does
                // having no current layer.
                if (LayerLockService != null && currentLayer != null && LayerLockService[currentLayer.Layer.Guid] != null)
                {
                    CurrentLayerLocked = LayerLockService[currentLayer.Layer.Guid].IsLocked;
                }
                else
                {
                    CurrentLayerLocked = false;
                }
                RemoveEnabled = CanRemove();
                ExportToProjectEnabled = CanExportLayersToProject();
                // The four import properties are computed on read from LayerGroups, so only change
                // notifications are needed to make bindings read them again.
                OnPropertyChanged(nameof(ImportTileSetVisible));
                OnPropertyChanged(nameof(ImportImageVisible));
                OnPropertyChanged(nameof(ImportTileSetEnabled));
                OnPropertyChanged(nameof(ImportImageEnabled));
                if (CurrentLayer != null)
                {
                    CurrentLayer.Refresh();
                    // AlignmentSectionEnabled is a public field, so notifying here is the only way
                    // a binding sees that it may have changed.
                    OnPropertyChanged(nameof(AlignmentSectionEnabled));
                }

                RefreshAlignmentCommands();
            });
        }

        private void RefreshSelection()
        {
            // A null selection list counts as single selection. Two or more selected layers set
            // multi-select.
            IsMultiSelect = (SelectionServiceHandler.SelectedLayers != null && SelectionServiceHandler.SelectedLayers.Count > 1);
            UpdateState();
        }

        private void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            // The old project's collection handler is removed first, so changes to a project that
            // is no longer current cannot add or remove rows in the rebuilt tree.
            if ((e.PreviousProject != null))
            {
                e.PreviousProject.LayerGroups.CollectionChanged -= new NotifyCollectionChangedEventHandler(LayerGroups_CollectionChanged);
                ClearLayerGroups();
            }

            // Recomputed because the license check only matters while a project is open.
            AddGroupEnabled = projectService.CurrentProject != null && LicenseService.GetLicense(LicenseOptionName.SaveToProject).IsActivated;

            RemoveEnabled = AddGroupEnabled && CanRemove();
            PopulateLayerGroups();

            //Find the highest layer that isn't hidden and set it to the current LayerControlViewModel
            ILayer newVm = SelectionServiceHandler.CurrentLayer;
            while (newVm != null && newVm.HiddenInTreeview)
            {
                newVm = projectService.CurrentProject.FindParentLayer(newVm);
            }
            CurrentLayer = FindViewModel(newVm);
        }

        private void PopulateLayerGroups()
        {
            // A new collection instance is created rather than cleared, which is why the
            // LayerGroups change notification below is needed for bindings to switch to it.
            LayerGroups = new ObservableCollection<LayerGroupViewModel>();
            if (projectService.CurrentProject != null)
            {
                var layerGroups = projectService.CurrentProject.LayerGroups;
                // Walks the project's groups from last to first, so the tree shows them in reverse
                // project order. Example: project groups [A, B, C] appear as [C, B, A]. Groups
                // hidden in the tree get no view model.
                for (int i = layerGroups.Count - 1; i >= 0; i--)
                {
                    if (!layerGroups[i].HiddenInTreeview)
                    {
                        var vm = new LayerGroupViewModel(this, layerGroups[i]);
                        vm.ImportImageEnabledChanged += LayerGroup_ImportImageEnabledChanged;
                        LayerGroups.Add(vm);
                    }
                }
                // Hooked once per populate. ProjectManager_CurrentProjectChanged removes it from
                // the previous project before populating again, which keeps one subscription per
                // project.
                projectService.CurrentProject.LayerGroups.CollectionChanged += new NotifyCollectionChangedEventHandler(LayerGroups_CollectionChanged);
            }
            OnPropertyChanged(nameof(LayerGroups));
            // The new rows change every derived flag, and the expand-and-reset pass then runs over
            // the freshly built rows.
            UpdateState();
            ExpandAndResetAllLayers();
        }

        private void ClearLayerGroups()
        {
            if (LayerGroups != null)
            {
                // Each group view model is unhooked and disposed before the collection is emptied,
                // so rows from the previous project stop raising ImportImageEnabledChanged into
                // this view model.
                foreach (var group in LayerGroups)
                {
                    group.ImportImageEnabledChanged -= LayerGroup_ImportImageEnabledChanged;
                    group.Dispose();
                }
            }
            LayerGroups.Clear();
        }

        //This expands all groups and resets the Layer IsExpanded to whatever it was previously
        private void ExpandAndResetAllLayers()
        {
            try
            {
                List<LayerGroupViewModel> groups = LayerGroups.ToList();
                // Keyed by view model object, so each row's state is stored under its own instance
                // and looked up again after expansion.
                Dictionary<object, bool> previousStates = new Dictionary<object, bool>();
                //Save layer groups' previous states, and recursively call to save individual layers' previous states
                foreach (LayerGroupViewModel group in groups)
                {
                    previousStates.Add(group, group.IsExpanded);
                    RecordInitialLayerExpandedStates(group.Layers.ToList(), previousStates);
                }
                //Expand all layer groups, then the individual layers
                foreach (LayerGroupViewModel group in groups)
                {
                    group.IsExpanded = true;
                    ExpandAllLayers(group.Layers.ToList());
                }
                //Update layer tree layout
                EventAggregator.PublishOnCurrentThread(new UpdateLayerTreeLayout());
                //Reset layers' IsExpanded to their initial state
                foreach (LayerGroupViewModel group in groups)
                {
                    group.IsExpanded = previousStates[group];
                    RehydrateInitialLayerExpandedStates(group.Layers.ToList(), previousStates);
                }
                //Update layer tree layout
                EventAggregator.PublishOnCurrentThread(new UpdateLayerTreeLayout());
            }
            catch (Exception e)
            {
                Maps.Plugins.Services.Log.Error("Error trying to expand and reset all layers in layer tree.", e);
            }
        }

        //Records which LayerViewModels are expanded - this will be used later when resetting the "expanded" state
        private void RecordInitialLayerExpandedStates(List<LayerViewModelBase> layerVMs, Dictionary<object, bool> previousStates)
        {
            foreach (LayerViewModelBase vm in layerVMs)
            {
                if (vm is LayerGroupViewModel groupVM)
                {
                    previousStates.Add(groupVM, groupVM.IsExpanded);
                    RecordInitialLayerExpandedStates(groupVM.Layers.ToList(), previousStates);
                }
                else if (!previousStates.ContainsKey(vm))
                {
                    previousStates.Add(vm, vm.IsExpanded);
                }
            }
        }

        //This expands all LayerViewModels - must store previous state in another structure
        private void ExpandAllLayers(List<LayerViewModelBase> layerVMs)
        {
            // Both branches set IsExpanded to true; only group view models recurse into their
            // children.
            foreach (LayerViewModelBase vm in layerVMs)
            {
                if (vm is LayerGroupViewModel groupVM)
                {
                    vm.IsExpanded = true;
                    ExpandAllLayers(groupVM.Layers.ToList());
                }
                else
                {
                    vm.IsExpanded = true;
                }
            }
        }

        //Takes the layer expanded previous states and applies them back - must be done 1 layer at a time to maintain expanded states
        private void RehydrateInitialLayerExpandedStates(List<LayerViewModelBase> layerVMs, Dictionary<object, bool> previousStates)
        {
            // Restores states top-down, parents before children, from the dictionary filled by
            // RecordInitialLayerExpandedStates. A row added between recording and restoring has no
            // entry; the indexer's KeyNotFoundException is then caught and logged by
            // ExpandAndResetAllLayers.
            foreach (LayerViewModelBase vm in layerVMs)
            {
                if (vm is LayerGroupViewModel groupVM)
                {
                    groupVM.IsExpanded = previousStates[groupVM];
                    RehydrateInitialLayerExpandedStates(groupVM.Layers.ToList(), previousStates);
                }
                else
                {
                    vm.IsExpanded = previousStates[vm];
                }
            }
        }

        private void LayerGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Applies project-side group changes to the tree. A Move or Replace action carries
            // both OldItems and NewItems and is handled as a removal followed by an insertion. A
            // Reset carries neither and changes nothing here.
            Asynchronize(() =>
            {
                if (e.OldItems != null)
                {
                    foreach (LayerGroup layerGroup in e.OldItems)
                    {
                        LayerGroupViewModel viewModel = FindViewModel(layerGroup) as LayerGroupViewModel;
                        if (viewModel != null)
                        {
                            // Removing the current group clears CurrentLayer first, so the setter
                            // unhooks its handlers before the view model is disposed.
                            if (viewModel.IsCurrent)
                            {
                                CurrentLayer = null;
                            }
                            viewModel.ImportImageEnabledChanged -= LayerGroup_ImportImageEnabledChanged;
                            LayerGroups.Remove(viewModel);
                            viewModel.Dispose();
                        }
                    }
                }

                if (e.NewItems != null)
                {
                    // Project index i maps to tree position Count minus i, which keeps the
                    // reversed order used by PopulateLayerGroups. Example: the tree shows [C, B,
                    // A] for project [A, B, C]. Adding D at index 3 inserts at 3 - 3 = 0, giving
                    // [D, C, B, A]. Moving A from 0 to 2 removes it, leaving [C, B], then inserts
                    // at 2 - 2 = 0, giving [A, C, B], the reverse of [B, C, A].
                    int startIndex = e.NewStartingIndex;
                    foreach (LayerGroup layerGroup in e.NewItems)
                    {
                        var vm = new LayerGroupViewModel(this, layerGroup);
                        vm.ImportImageEnabledChanged += LayerGroup_ImportImageEnabledChanged;
                        // Add layer group always to the front when loaded from the file or created / copied
                        LayerGroups.Insert(LayerGroups.Count - startIndex, vm);
                        // With several new items the project index advances by one per item while
                        // Count also grows by one, so each item lands at the same tree position.
                        // Example: adding D and E at 3 to a three-row tree inserts both at 0,
                        // giving [E, D, C, B, A].
                        startIndex++;
                    }
                }
            });
            // Called outside the Asynchronize block, directly in the handler.
            UpdateState();
        }

        private void LayerGroup_ImportImageEnabledChanged(object sender, bool e)
        {
            // ImportImageEnabled is the any-group aggregate, so one group's change only needs a
            // change notification at this level.
            OnPropertyChanged(nameof(ImportImageEnabled));
        }

        /// <summary>
        /// Returns true when the layer, or any tile layer below a group, is part of a running
        /// acquisition job or of any mip or stitch processing job. Groups are searched recursively
        /// and stop at the first blocked child. Layer types other than groups and tile layers
        /// always return false.
        /// </summary>
        internal bool IsLayerResetBlockedByAnyJob(LayerViewModelBase layer)
        {
            // Layer group does not create any intermediate layers
            // Check children
            if (layer is LayerGroupViewModel group)
            {
                foreach (LayerViewModelBase child in group.Layers)
                {
                    if (IsLayerResetBlockedByAnyJob(child))
                    {
                        return true;
                    }
                }

            }
            // Check jobs only for tile layers
            else if (layer is TileLayerViewModel)
            {
                return acquisitionJobDirector.IsLayerInRunningJob<IAcquisitionJob>(layer.Layer.Guid, null) ||
                    // Any type of mip creation
                    processingJobDirector.IsLayerInJob<MipJob>(layer.Layer.Guid, false, false, null) ||
                    // Any type of stitch
                    processingJobDirector.IsLayerInJob<StitchJob>(layer.Layer.Guid, false, false, null);
            }
            return false;
        }

        private LayerViewModelBase FindViewModel(ILayer layer)
        {
            //We use a ToList() here so that we're copying and avoiding possible threading issues if the collection is modified
            foreach (var vm in AllLayers<LayerViewModelBase>(false).ToList())
            {
                if (vm.Layer.Equals(layer))
                {
                    return vm;
                }
            }
            return null;
        }

        /// <summary>
        /// Yields rows depth-first in tree order: each group, then its descendants, filtered to
        /// type T. With selectedOnly, unselected rows are left out, but their children are still
        /// visited. Example: an unselected group G with a selected child L yields only L.
        /// </summary>
        public IEnumerable<LayerViewModelBase> AllLayers<T>(bool selectedOnly)
        {
            // Takes a copy of the collection so that groups added or removed while a caller
            // iterates do not break the enumeration.
            List<LayerGroupViewModel> layerGroups = LayerGroups.ToList();
            foreach (var group in layerGroups)
            {
                var layers = GetLayers(group, selectedOnly).ToList();
                foreach (LayerViewModelBase layer in layers)
                {
                    if (layer is T)
                    {
                        yield return layer;
                    }
                }
            }
        }

        private IEnumerable<LayerViewModelBase> GetLayers(LayerViewModelBase layer, bool selectedOnly)
        {
            // The node itself comes before its subtree, so a selected parent is yielded before its
            // selected children. Removal and drag-and-drop rely on this parent-first order.
            if (!selectedOnly || (layer.IsSelected))
            {
                yield return layer;
            }
            // Children are copied with ToList, and each child's subtree is fully collected before
            // it is yielded, so changes to Layers during the caller's loop do not affect this
            // pass.
            List<LayerViewModelBase> layers = layer.Layers.ToList();
            foreach (var child in layers)
            {
                List<LayerViewModelBase> childLayers = GetLayers(child, selectedOnly).ToList();
                foreach (LayerViewModelBase selectedLayer in childLayers)
                {
                    yield return selectedLayer;
                }
            }
        }

        private IEnumerable<LayerViewModelBase> GetNotNestedLayers()
        {
            // Keeps only selected layers that have no selected ancestor in the project, in reverse
            // of tree order. Example: with group G and its child L both selected, only G remains,
            // because moving G carries L with it.
            return AllLayers<LayerViewModelBase>(true).Where(layer => !IsAnyParentSelected(layer.Layer)).Reverse();
        }

        private bool IsAnyParentSelected(ILayer layer)
        {
            // Walks the project's parent chain, not the view models, so ancestors hidden in the
            // tree are checked too. A top-level layer has no parent and returns false.
            ILayerGroup parentLayer = projectService.CurrentProject.FindParentLayer(layer);

            if (parentLayer == null)
            {
                return false;
            }

            if (parentLayer.IsSelected)
            {
                return true;
            }

            return IsAnyParentSelected(parentLayer);
        }

        public ObservableCollection<LayerGroupViewModel> LayerGroups
        {
            get;
            private set;
        }

        /// <summary>
        /// True when any group row reports it. With no groups at all these four properties are
        /// false.
        /// </summary>
        public bool ImportTileSetVisible => LayerGroups.Any(l => l.ImportTileSetVisible);

        public bool ImportImageVisible => LayerGroups.Any(l => l.ImportImageVisible);

        public bool ImportTileSetEnabled => LayerGroups.Any(l => l.ImportTileSetEnabled);

        public bool ImportImageEnabled => LayerGroups.Any(l => l.ImportImageEnabled);

        /// <summary>
        /// Assigned in the constructor, where its PropertyChanged is hooked. OnDispose unhooks from
        /// whatever instance the property holds at that time.
        /// </summary>
        public ViewerControlViewModelBase ViewerControlViewModel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating the current Layer of the <see cref="LayerControlViewModel"/>.
        /// </summary>
        /// <value>The current Layer.</value>
        public LayerViewModelBase CurrentLayer
        {
            get
            {
                return currentLayer;
            }
            // Does nothing when the value is unchanged. Otherwise it clears IsCurrent on the old
            // row and removes its PropertyChanged and lock handlers, sets the new row current and
            // hooks the same handlers, refreshes all state, then announces the change and
            // publishes TileLayerVMUpdated, even when the new value is null.
            set
            {
                if (value != currentLayer)
                {
                    if (currentLayer != null)
                    {
                        currentLayer.IsCurrent = false;
                        currentLayer.PropertyChanged -= new PropertyChangedEventHandler(CurrentLayer_PropertyChanged);
                        // A layer without a lock entry has no lock event to unhook, so the null
                        // check prevents dereferencing a missing lock.
                        ILock currentLock = LayerLockService[currentLayer.Layer.Guid];
                        if (currentLock != null)
                        {
                            currentLock.IsLockedChanged -= CurrentLayer_LockStateChanged;
                        }
                    }
                    currentLayer = value;
                    if (currentLayer != null)
                    {

                        currentLayer.IsCurrent = true;
                        currentLayer.PropertyChanged += new PropertyChangedEventHandler(CurrentLayer_PropertyChanged);
                        ILock lck = LayerLockService[currentLayer.Layer.Guid];
                        if (lck != null)
                        {
                            lck.IsLockedChanged += CurrentLayer_LockStateChanged;
                        }
                    }
                    UpdateState();
                    RefreshCommandCanExecuteStates();
                    OnPropertyChanged(nameof(CurrentLayer));
                    EventAggregator.PublishOnCurrentThread(new TileLayerVMUpdated(currentLayer));
                }
            }
        }

        private void CurrentLayer_LockStateChanged(object sender, LockChangedEventArgs e)
        {
            UpdateState();
        }

        void CurrentLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only permission changes alter removability, exportability and alignability, so other
            // property changes on the current layer are ignored.
            if (e.PropertyName.Equals(nameof(ILayer.Permissions)))
            {
                UpdateState();
            }
        }

        /// <summary>
        /// Requires an activated SaveToProject license and every selected row to pass
        /// CanExportLayerToProject. With the license but no selection the result is true.
        /// </summary>
        public bool CanExportLayersToProject()
        {
            if (!LicenseService.GetLicense(LicenseOptionName.SaveToProject).IsActivated)
            {
                return false;
            }

            foreach (LayerViewModelBase layerVM in AllLayers<LayerViewModelBase>(true).ToList())
            {
                if (!CanExportLayerToProject(layerVM.Layer))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks children first and remembers their combined result. The layer itself must then be
        /// cloneable or a LayerGroup, be unlocked, carry the Export permission and, if it is a
        /// TileLayer, have a tile layer manager that can serve and export it. Example: a group
        /// whose own checks pass but which holds one locked child returns false through isLicensed.
        /// </summary>
        private bool CanExportLayerToProject(ILayer layer)
        {
            bool isLicensed = true;
            if (layer is LayerGroup layerGroup)
            {
                // Stops at the first child that fails. Children are checked before the group's own
                // conditions, but the result only matters if the group passes its own checks.
                foreach (ILayer childLayer in layerGroup.Layers.ToList())
                {
                    isLicensed = CanExportLayerToProject(childLayer);
                    if (!isLicensed)
                    {
                        break;
                    }
                }
            }

            if (!(layer is ICloneableLayer) && !(layer is LayerGroup))
            {
                return false;
            }

            if (LayerLockService[layer.Guid].IsLocked)
            {
                return false;
            }

            if (!layer.Permissions.HasFlag(LayerPermission.Export))
            {
                return false;
            }

            if (layer is TileLayer tileLayer)
            {
                ITileLayer adapter = Maps.Plugins.Data.Adapters.CreateAdapter(tileLayer);
                // The first registered manager whose CanServe accepts the adapter decides. With no
                // such manager the tile layer cannot be exported.
                ITileLayerManager tileLayerManager =
                    pluginContainer.GetServices<ITileLayerManager>()
                        .FirstOrDefault(manager => manager.CanServe(adapter));

                if (tileLayerManager == null)
                {
                    return false;
                }

                if (!tileLayerManager.CanBeExported(Maps.Plugins.Data.Adapters.CreateAdapter(tileLayer)))
                {
                    return false;
                }
            }
            return isLicensed;

        }

        /// <summary>
        /// Every selected row must be removable. Because AllLayers yields selected descendants
        /// separately, a selected child is checked both on its own and again inside its selected
        /// group. An empty selection gives true.
        /// </summary>
        public bool CanRemove()
        {
            foreach (LayerViewModelBase layerVM in AllLayers<LayerViewModelBase>(true).ToList())
            {
                if (!CanRemove(layerVM))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A row must be licensed, have Delete permission and not be locked for deletion. A holder
        /// layer then passes without checking its children, while a group needs every descendant to
        /// pass recursively.
        /// </summary>
        public bool CanRemove(LayerViewModelBase layer)
        {
            if (!layer.IsLicensed(LicenseService) || !layer.Layer.Permissions.HasFlag(LayerPermission.Delete) || LayerLockService[layer.Layer.Guid].IsLockedFor(LayerPermission.Delete))
            {
                return false;
            }

            if (layer.Layer is HolderLayer)
            {
                return true;
            }

            if (layer is LayerGroupViewModel groupVM)
            {
                foreach (LayerViewModelBase childLayerVM in groupVM.Layers.ToList())
                {
                    if (!CanRemove(childLayerVM))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool HasAlignPermission(LayerViewModelBase layer)
        {
            return layer.Layer.Permissions.HasFlag(LayerPermission.Align);
        }

        private bool IsLocked(LayerViewModelBase layer)
        {
            return LayerLockService[layer.Layer.Guid].IsLocked;
        }

        private static bool IsNavcam(LayerViewModelBase layer)
        {
            // A large image layer counts as navcam only when its Source is Navcam; any other layer
            // type is not.
            return layer.Layer is LargeImageLayer && ((LargeImageLayer)layer.Layer).Source == LargeImageLayer.ImageSource.Navcam;

        }

        private bool IsLicenced(LayerViewModelBase layer)
        {
            // The LayerAlignment license covers every layer. Without it, only navcam layers pass,
            // and only when the Navcam license is active.
            return LicenseService.GetLicense(LicenseOptionName.LayerAlignment).IsActivated|| (IsNavcam(layer) && LicenseService.GetLicense(LicenseOptionName.Navcam).IsActivated);
        }

        /// <summary>
        /// Disabled in the offline viewer. Every selected row must be a tile layer with
        /// ChannelSplit permission, not generated, with CompletedVisible set and at least two
        /// channel definitions, and any matching manager must allow the split. One selected row of
        /// another type, such as a group, returns false. An empty selection is false because of the
        /// final Any.
        /// </summary>
        public bool CanSplitChannels()
        {
            if (perseusApplicationInfo.IsOfflineViewer)
            {
                return false;
            }
            List<LayerViewModelBase> layers = AllLayers<LayerViewModelBase>(true).ToList();
            foreach (LayerViewModelBase layer in layers)
            {
                if (layer is TileLayerViewModel tileLayerVM)
                { 
                    if (!tileLayerVM.TileLayer.Permissions.HasFlag(LayerPermission.ChannelSplit) 
                        ||  tileLayerVM.TileLayer.IsGeneratedLayer 
                        || !tileLayerVM.CompletedVisible)
                    {
                        return false;
                    }

                    if (tileLayerVM.TileLayer.ChannelDefinitions.Count() < 2)
                    {
                        return false;
                    }

                    ITileLayer adapter = Maps.Plugins.Data.Adapters.CreateAdapter(tileLayerVM.TileLayer);
                    ITileLayerManager tileLayerManager =
                        pluginContainer.GetServices<ITileLayerManager>()
                            .FirstOrDefault(manager => manager.CanServe(adapter));

                    // A layer with no manager that can serve it is not blocked here; only a
                    // manager that exists and refuses the split returns false.
                    if (tileLayerManager != null)
                    {
                        if (!tileLayerManager.CanBeSplit(adapter))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }

            return layers.Any();
        }

        /// <summary>
        /// False when no viewer view model is set or when it does not report AddTilesEnabled as
        /// true.
        /// </summary>
        public bool CanAddTiles => ViewerControlViewModel?.AddTilesEnabled == true;

        public bool RemoveEnabled
        {
            get
            {
                return removeEnabled;
            }
            // Always raises the change notification, with no equality check. It also re-queries
            // both the Remove and ClearSquaresDetected commands, which share this flag as their
            // CanExecute.
            private set
            {
                removeEnabled = value;
                RemoveCommand.RaiseCanExecuteChanged();
                ClearSquaresDetectedCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(RemoveEnabled));
            }
        }

        public bool CurrentLayerLocked
        {
            get
            {
                return currentLayerLocked;
            }
            // Set only by UpdateState, from the current layer's lock entry.
            private set
            {
                currentLayerLocked = value;
                OnPropertyChanged(nameof(CurrentLayerLocked));
            }
        }

        public bool ExportToProjectEnabled
        {
            get
            {
                return exportToProjectEnabled;
            }
            // Re-queries ExportToProjectCommand, whose CanExecute reads this flag rather than
            // calling CanExportLayersToProject again.
            private set
            {
                exportToProjectEnabled = value;
                ExportToProjectCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ExportToProjectEnabled));
            }
        }

        public bool AddGroupEnabled
        {
            get
            {
                return addGroupEnabled;
            }
            private set
            {
                addGroupEnabled = value;
                OnPropertyChanged(nameof(AddGroupEnabled));
            }
        }

        public bool IsMultiSelect
        {
            get
            {
                return isMultiSelect;
            }
            set
            {
                if (isMultiSelect != value)
                {
                    isMultiSelect = value;
                    OnPropertyChanged(nameof(IsMultiSelect));
                }
            }
        }

        public IMapsCommand AddTilesCommand
        {
            get;
            private set;
        }
        private void AddTiles()
        {
            // The tracking call only happens when the service lookup returns an instance, so
            // adding tiles works without it.
            if (revulyticsService != null)
            {
                revulyticsService.revulyticsSDK.TrackEvent("LayerControl", "AddTiles", "");
            }
            // Falls back from the actual field of view, to the microscope field of view when it is
            // a FovRectangle, to a default rectangle. The new layer is then placed at the view's
            // X, Y and angle, and the axes passed as null are left unspecified.
            FovRectangle fovParams = ViewerControlViewModel.ActualFieldOfView ?? ViewerControlViewModel.MicroscopeFieldOfView as FovRectangle ?? new FovRectangle();
            Rendario.Applications.SAL.Position stageLocation = new Rendario.Applications.SAL.Position(fovParams.X.ToQuantity(), fovParams.Y.ToQuantity(), null, fovParams.Angle.ToQuantity(), null);
            AddTileLayer(stageLocation);
        }

        public IMapsCommand AddGroupCommand
        {
            get;
            private set;
        }

        public IMapsCommand RemoveCommand
        {
            get;
            private set;
        }

        public IMapsCommand ClearSquaresDetectedCommand
        {
            get;
            private set;
        }

        public IMapsCommand ExportToProjectCommand
        {
            get;
            private set;
        }

        public IMapsCommand SelectItemsCommand
        {
            get;
            private set;
        }

        public IMapsCommand DeselectItemsCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Only stored and announced here; nothing in this class reads it.
        /// </summary>
        public ViewModelBase HitLayer
        {
            get
            {
                return hitLayer;
            }
            set
            {
                if (hitLayer != value)
                {
                    hitLayer = value;
                    OnPropertyChanged(nameof(HitLayer));
                }
            }
        }

        public IMapsCommand AlignCommand
        {
            get;
            private set;
        }

        public IMapsCommand FineAlignCommand
        {
            get;
            private set;
        }

        public string FineAlignToolTip
        {
            get
            {
                return fineAlignToolTip;
            }
            set
            {
                if (fineAlignToolTip != value)
                {
                    fineAlignToolTip = value;
                    OnPropertyChanged(nameof(FineAlignToolTip));
                }
            }
        }

        public string AlignToolTip
        {
            get
            {
                return alignToolTip;
            }
            set
            {
                if (alignToolTip != value)
                {
                    alignToolTip = value;
                    OnPropertyChanged(nameof(AlignToolTip));
                }
            }
        }

        public event EventHandler<CenterViewEventArgs> CenterViewRequested;

        /// <summary>
        /// Goes through the viewer service with the layer wrapped in a VisibleLayerAdapter and does
        /// not raise CenterViewRequested.
        /// </summary>
        public void CenterViewOnLayer(IVisibleLayer layer, bool animate)
        {
            MapsServices.GetService<IViewerService>().CenterAndZoomOn(new Maps.Plugins.Data.Layers.Adapters.VisibleLayerAdapter(layer), animate);
        }

        public event EventHandler<RotateToEventArgs> RotateToRequested;

        /// <summary>
        /// Goes through the viewer service with the same adapter as CenterViewOnLayer, without
        /// raising RotateToRequested.
        /// </summary>
        public void RotateToLayer(IVisibleLayer layer, bool animate)
        {
            MapsServices.GetService<IViewerService>().RotateTo(new Maps.Plugins.Data.Layers.Adapters.VisibleLayerAdapter(layer), animate);
        }

        public void AddLayerGroup()
        {
            if (revulyticsService != null)
            {
                revulyticsService.revulyticsSDK.TrackEvent("LayerControl", "AddLayerGroup", "");
            }
            // The default group name comes from the translation service, and the prompt receives
            // that translated text along with resource keys for title and prompt.
            string defaultLayerName = MapsServices.GetService<ITranslationService>().Translate("NewLayerPrompt.DefaultLayerName");
            var promptResults = DialogService.PromptForString("NewLayerPrompt.Title", "NewLayerPrompt.Prompt", defaultLayerName, true);
            // Cancelling the prompt creates nothing. On OK the name typed by the user may still be
            // changed by AssignUniqueLayerName.
            if (promptResults.Result == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.OK)
            {
                var layerGroup = new LayerGroup
                {
                    DisplayName = promptResults.Value
                };
                // A null parent makes the name unique among the top-level groups.
                projectService.CurrentProject.AssignUniqueLayerName(null, layerGroup, true);
                // Adding to the project collection raises LayerGroups_CollectionChanged, which
                // creates the row; the new group is then selected through the selection service.
                projectService.CurrentProject.LayerGroups.Add(layerGroup);
                SelectionServiceHandler.Select(layerGroup);
            }
        }

        public void AddTileLayer(Rendario.Applications.SAL.Position stageLocation)
        {
            ILayer layer;
            try
            {
                // The waiting dialog is disposed by the using block whether creation succeeds or
                // throws.
                using (MapsServices.GetService<IDialogService>().ShowWaitingDialog("Please wait", "Creating layer..."))
                {
                    // Carries the stage location and the viewer's current rotation so the new tile
                    // layer is created in the orientation the user is looking at.
                    TileLayerCreationParameters parameters = new TileLayerCreationParameters(stageLocation.ToBaseType(), true)
                    {
                        ViewerRotation = ViewerControlViewModel.ViewerRotation.ToBaseType()
                    };

                    layer = MapsServices.GetService<ICoreLayersManagerService>().CreateNewTileLayer(parameters);
                }
            }
            catch (Exception e)
            {
                // On failure the error is logged and shown as a warning, and the method returns
                // before selecting anything.
                Maps.Plugins.Services.Log.Error("Error while creating layer", e);
                DialogService.ShowMessage("Error while creating layer", e.Message, MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Warning);
                return;
            }

            SelectionServiceHandler.Select(layer);
        }

        /// <summary>
        /// A public field that nothing here assigns, so it stays true unless another class sets it;
        /// UpdateState only re-announces it.
        /// </summary>
        public bool AlignmentSectionEnabled = true;

        private bool CanAlignSelectedLayers()
        {
            // Used as AlignCommand's CanExecute. The reason for refusal becomes AlignToolTip, or
            // null when alignment is allowed.
            bool canAlignSelectedLayers = this.CanAlignSelectedLayers(AlignmentType.RigidBody, out string tooltipHint);
            AlignToolTip = tooltipHint;
            return canAlignSelectedLayers;
        }

        private bool CanFineAlignSelectedLayers()
        {
            // Used as FineAlignCommand's CanExecute. It runs the same rigid-body check as
            // alignment but writes the reason to FineAlignToolTip.
            bool canFineAlign = this.CanAlignSelectedLayers(AlignmentType.RigidBody, out string tooltipHint);
            FineAlignToolTip = tooltipHint;
            return canFineAlign;
        }

        /// <summary>
        /// A running workflow blocks alignment first. Each selected row then gives true, false or
        /// null; the first false stops the check with its reason, and otherwise the first non-null
        /// answer decides. Rows that all return null, or an empty selection, give false. Example:
        /// answers [null, true] give true; [true, false] give false.
        /// </summary>
        private bool CanAlignSelectedLayers(AlignmentType alignmentType, out string toolTipHint)
        {
            if (!WorkflowService.CanStartWorkflow)
            {
                toolTipHint = "Cannot perform alignment while a workflow is in progress.";
                return false;
            }

            var layerVMs = AllLayers<LayerViewModelBase>(true).ToList();
            bool? result = default;
            string toolTip;
            foreach (LayerViewModelBase layerVm in layerVMs)
            {
                bool? isLayerAlignable = IsLayerAlignable(layerVm, alignmentType, out toolTip);
                if (isLayerAlignable != null && !isLayerAlignable.Value)
                {
                    toolTipHint = "Cannot perform alignment: " + toolTip;
                    return false;
                }

                if (result == null && isLayerAlignable != null)
                {
                    result = isLayerAlignable;
                }
            }
            toolTipHint = null;
            return result ?? false;
        }

        /// <summary>
        /// Checks run in this order: lock, the row's own CanAlign for the type, then license and
        /// Align permission. Automatic alignment skips the last two. A CanAlign of null passes
        /// through as null, meaning the row has no opinion. Example: an unlocked, licensed layer
        /// with permission and CanAlign null returns null.
        /// </summary>
        private bool? IsLayerAlignable(LayerViewModelBase layerViewModel, AlignmentType alignmentType, out string reason)
        {
            reason = null;
            if (IsLocked(layerViewModel))
            {
                reason = $"{layerViewModel.DisplayName} is locked.";
                return false;
            }

            bool? canAlign = layerViewModel.CanAlign(alignmentType);
            if (canAlign != null && !canAlign.Value)
            {
                reason = $"{layerViewModel.DisplayName} cannot be aligned via {alignmentType}.";
                return false;
            }

            if (alignmentType == AlignmentType.Automatic)
            {
                //This option does not require any license nor permission
                return true;
            }

            if (!IsLicenced(layerViewModel))
            {
                reason = "No license for alignment.";
                return false;
            }

            if (!HasAlignPermission(layerViewModel))
            {
                reason = $"{layerViewModel.DisplayName} does not have alignment permission.";
                return false;
            }

            return canAlign;
        }

        public void AlignSelectedLayers(AlignCommandParameters parameters)
        {
            // Starts an alignment with no layers, raises SelectedItemsChanged with the selected
            // rows, and ends that workflow, all before the real layer list is built below.
            WorkflowService.StartLayerAlignment(new List<Guid>(), null, 1, Guid.Empty);
            OnSelectedItemsChanged(new ItemSelectArgs(new List<object>(AllLayers<LayerViewModelBase>(true).ToList()), true, false, false, true, false));
            WorkflowService.EndWorkflow(true);

            // Uses the selected rows in reverse tree order, with duplicates removed, so a selected
            // group and a selected child of it are both passed to the workflow.
            IList<ILayer> toAlign = FillAlignList(AllLayers<LayerViewModelBase>(true).Reverse());
            if (toAlign.Count > 0)
            {
                List<Guid> layerGuids = new List<Guid>();

                foreach (ILayer layer in toAlign)
                {
                    layerGuids.Add(layer.Guid);
                }

                // Defaults to one point when the parsed parameters are null.
                int numAlignmentPoints = parameters?.NumAlignmentPoints ?? 1;
                List<KeyValuePair<Point, Point>> existingAlignmentPoints = null;
                //Use existing alignment points if this dialog is executed when single layer is selected
                if (toAlign.Count == 1 && toAlign[0] is IVisibleLayer)
                {
                    existingAlignmentPoints = GetAlignmentPointsFromHistory((IVisibleLayer)(toAlign[0]));
                    // Only ever raises the count. Example: one point requested and three points in
                    // the layer's history gives three; five requested and three in history stays
                    // five.
                    if (existingAlignmentPoints != null && existingAlignmentPoints.Count > numAlignmentPoints)
                    {
                        numAlignmentPoints = existingAlignmentPoints.Count;
                    }
                }

                WorkflowService.StartLayerAlignment(layerGuids, existingAlignmentPoints, numAlignmentPoints, Guid.Empty);
            }
            else
            {
                DialogService.ShowMessage("No Layers Selected", "No layers selected to Align. Please select a layer or layer group containing a layer.", MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Info);
            }
        }

        public void FineAlignSelectedLayers()
        {
            // Runs the same empty start, selection notification and end sequence as
            // AlignSelectedLayers.
            WorkflowService.StartLayerAlignment(new List<Guid>(), null, 1, Guid.Empty);
            OnSelectedItemsChanged(new ItemSelectArgs(new List<object>(AllLayers<LayerViewModelBase>(true).ToList()), true, false, false, true, false));
            WorkflowService.EndWorkflow(true);

            IList<ILayer> toAlign = FillAlignList(AllLayers<LayerViewModelBase>(true).Reverse());
            if (toAlign.Count > 0)
            {
                List<Guid> layerGuids = new List<Guid>();

                foreach (ILayer layer in toAlign)
                {
                    layerGuids.Add(layer.Guid);
                }

                // Unlike AlignSelectedLayers, the point count here comes only from history: its
                // size when points exist, otherwise one. The final true argument is passed to
                // StartLayerAlignment only by this method.
                List<KeyValuePair<Point, Point>> existingAlignmentPoints = null;
                //Use existing alignment points if this dialog is executed when single layer is selected
                if (toAlign.Count == 1 && toAlign[0] is IVisibleLayer)
                {
                    existingAlignmentPoints = GetAlignmentPointsFromHistory((IVisibleLayer)(toAlign[0]));
                }

                WorkflowService.StartLayerAlignment(layerGuids, existingAlignmentPoints, (existingAlignmentPoints != null) ? existingAlignmentPoints.Count : 1, Guid.Empty, true);
            }
            else
            {
                DialogService.ShowMessage("No Layers Selected", "No layers selected to Align. Please select a layer or layer group containing a layer.", MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Info);
            }
        }

        /// <summary>
        /// Searches the transform history backwards for the latest entry that has point mappings.
        /// Every later entry is combined into one matrix, and each mapping's MicroscopeD point is
        /// moved through it and used as both source and target. Example: history [T0 with p1 and
        /// p2, T1, T2] gives pairs for p1 and p2 moved through T1 and T2. An empty history, or one
        /// without points, returns null.
        /// </summary>
        private List<KeyValuePair<Point, Point>> GetAlignmentPointsFromHistory(IVisibleLayer layer)
        {
            if (layer.TransformHistory.Count >= 1)
            {
                int lastAlignmentIndex = layer.TransformHistory.Count - 1;
                while (lastAlignmentIndex >= 0 && (layer.TransformHistory[lastAlignmentIndex].Points == null || layer.TransformHistory[lastAlignmentIndex].Points.Count == 0))
                {
                    lastAlignmentIndex--;
                }
                if (lastAlignmentIndex >= 0)
                {
                    // We need to get all position changes since Manual or Automatic alignment
                    List<TransformData> transformationPipeline = new List<TransformData>();
                    // Only entries after the alignment entry are combined; with none, the matrix
                    // comes from an empty list and the points pass through whatever that Aggregate
                    // returns.
                    for (int i = lastAlignmentIndex + 1; i < layer.TransformHistory.Count; i++)
                    {
                        transformationPipeline.Add(layer.TransformHistory[i]);
                    }
                    Matrix matrix = transformationPipeline.Aggregate();
                    IList<PointMapping> points = layer.TransformHistory[lastAlignmentIndex].Points;
                    List<KeyValuePair<Point, Point>> existingAlignmentPoints = new List<KeyValuePair<Point, Point>>();
                    // Transform source point to the latest position and use it as source and target
                    foreach (PointMapping mapping in points)
                    {
                        Point transformedPoint = matrix.Transform(mapping.MicroscopeD);
                        existingAlignmentPoints.Add(new KeyValuePair<Point, Point>(transformedPoint, transformedPoint));
                    }
                    return existingAlignmentPoints;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps the first occurrence of each layer by Equals and preserves the input order.
        /// </summary>
        private IList<ILayer> FillAlignList(IEnumerable<LayerViewModelBase> layerVMList)
        {
            List<ILayer> toAlign = new List<ILayer>();

            foreach (LayerViewModelBase layerViewModel in layerVMList)
            {
                if (!toAlign.Contains(layerViewModel.Layer))
                {
                    toAlign.Add(layerViewModel.Layer);
                }
            }

            return toAlign;
        }

        /// <summary>
        /// Each selected row climbs past parents that are not group view models, and the highest
        /// row reached is exported with its whole visible subtree. Cloneable layers are collected,
        /// duplicates by Guid are removed, and an export view model exports them and is then
        /// cleaned up.
        /// </summary>
        public void ExportSelectedLayersToProject()
        {
            List<ILayer> layersToExport = new List<ILayer>();

            // List all layer groups that we are exporting
            List<LayerViewModelBase> exportedLayerGroups = AllLayers<LayerViewModelBase>(selectedOnly: true).ToList();
            var reducedGroupsToExport = new List<LayerViewModelBase>();

            // Add top level layer group if any of its children are exported, so we export the whole group tree
            foreach (var layerGroup in exportedLayerGroups)
            {
                var topMostLayerGroup = layerGroup;
                var parent = GetParentLayer(layerGroup);

                // Stops at the first group view model or at the top. Example: a tile layer T under
                // holder H under group G gives H, because G is a group view model and ends the
                // climb.
                while (parent != null && !(parent is LayerGroupViewModel))
                {
                    topMostLayerGroup = parent;
                    parent = GetParentLayer(parent);
                }

                reducedGroupsToExport.Add(topMostLayerGroup);
            }

            // Add all cloneable layers to export if they got selected individually/added from the group
            foreach (var layerViewModel in reducedGroupsToExport)
            {
                AddCloneableLayers(layerViewModel.Layer, ref layersToExport);
            }

            layersToExport = RemoveDuplicatedLayers(layersToExport);
            LayerExportViewModel layerExportViewModel = LayerExportViewModel.CreateLayerExportViewModel();
            layerExportViewModel.ExportLayers(layersToExport);

            layerExportViewModel.CleanUp();
        }

        private void AddCloneableLayers(ILayer layer, ref List<ILayer> layersToExport)
        {
            // Visits children before the layer itself, and each hit is inserted at index 0, so the
            // layer ends up before its descendants. Example: group G with children a and b becomes
            // [G, b, a]. Children hidden in the tree are skipped with their whole subtree, and
            // layers that are not cloneable are not added but still have their children visited.
            var layerGroup = layer as ILayerGroup;
            if (layerGroup != null)
            {
                foreach (var childLayer in layerGroup.Layers.ToList())
                {
                    if (!childLayer.HiddenInTreeview)
                    {
                        AddCloneableLayers(childLayer, ref layersToExport);
                    }
                }
            }

            if (layer is ICloneableLayer)
            {
                layersToExport.Insert(0, layer);
            }
        }

        private List<ILayer> RemoveDuplicatedLayers(List<ILayer> layersList)
        {
            if (layersList.Count == 0)
            {
                return layersList;
            }
            // DistinctBy keeps the first layer seen for each Guid, so a layer reached through two
            // selected roots is exported once.
            layersList = layersList.DistinctBy(i => i.Guid).ToList();
            return layersList;
        }

        public void RemoveSelectedLayers()
        {
            // Multi-selection goes to the batch path. Otherwise only the current layer is removed,
            // if it passes CanRemove, and with no current layer nothing happens.
            if (IsMultiSelect)
            {
                RemoveMultiSelectedLayers();
            }
            else if ((CurrentLayer != null) && CanRemove(CurrentLayer))
            {
                RemoveLayer(CurrentLayer);
            }
        }

        void ShowRemoveMessage(string text)
        {
            lock (workLock)
            {
                // The first call opens a dialog with no cancel button; later calls while it is
                // open only change its text.
                if (removeWorkingDialog == null)
                {
                    removeWorkingDialog = DialogFactoryService.CreateProgressDialog("Deleting", text);
                    removeWorkingDialog.IsCancelVisible = false;
                    removeWorkingDialog.ShowDialog();
                }
                else
                {
                    removeWorkingDialog.Content.Description = text;
                }
            }
        }

        void CloseRemoveMessage()
        {
            lock (workLock)
            {
                // Safe to call twice, since the field is nulled after closing and a second call
                // finds nothing to close.
                if (removeWorkingDialog != null)
                {
                    removeWorkingDialog.Close();
                    removeWorkingDialog = null;
                }
            }
        }

        /// <summary>
        /// Collects descendants of the layer that are already queued in layersToDelete.
        /// RemoveMultiSelectedLayers drops them because deleting the ancestor removes them too. The
        /// search does not descend into grid-squares rows, so their children are never collected.
        /// </summary>
        IEnumerable<LayerViewModelBase> GetChildLayersContainOnLayerToDelete(LayerViewModelBase layer)
        {
            var layersToDeleteChildLayer = new List<LayerViewModelBase>();
            if (!(layer is GridSquaresLayerViewModel))
            {
                foreach (var childLayer in layer.Layers.ToList())
                {
                    layersToDeleteChildLayer.AddRange(GetChildLayersContainOnLayerToDelete(childLayer));
                    if (layersToDelete.Contains(childLayer))
                    {
                        layersToDeleteChildLayer.Add(childLayer);
                    }
                }
            }
            return layersToDeleteChildLayer;
        }

        /// <summary>
        /// Scans every row in the tree for one whose Layers contains the given row. A top-level
        /// group has no parent and gives null.
        /// </summary>
        LayerViewModelBase GetParentLayer(LayerViewModelBase layer)
        {
            foreach (LayerViewModelBase layerViewModelBase in AllLayers<LayerViewModelBase>(false).ToList())
            {
                if (layerViewModelBase.Layers.Contains(layer))
                {
                    return layerViewModelBase;
                }
            }
            return null;
        }

        bool IsParentExistOnLayersToDelete(LayerViewModelBase layer)
        {
            // Climbs the view model parent chain and returns true as soon as any ancestor is
            // queued for deletion.
            LayerViewModelBase parentLayer = GetParentLayer(layer);
            if (parentLayer != null)
            {
                if (layersToDelete.Contains(parentLayer))
                {
                    return true;
                }
                else
                {
                    return IsParentExistOnLayersToDelete(parentLayer);
                }
            }
            return false;
        }

        /// <summary>
        /// Queues the highest removable selected rows, builds a confirmation text with each name
        /// and its descendant count, and on OK opens the progress dialog and starts the worker. On
        /// Cancel the queue is cleared so the next deletion starts empty.
        /// </summary>
        public void RemoveMultiSelectedLayers()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Are you sure you want to delete following items?");

            //We use only high level layers because subvalues will be removed anyway.
            foreach (LayerViewModelBase layer in AllLayers<LayerViewModelBase>(true).ToList())
            {
                // AllLayers yields parents before children, so a selected child of a queued parent
                // is skipped here. Example: with group G and its child L both selected and
                // removable, only G is queued.
                if (IsParentExistOnLayersToDelete(layer))
                {
                    continue;
                }

                if (CanRemove(layer))
                {
                    layersToDelete.Add(layer);
                    // A descendant queued earlier, under an ancestor that was not queued itself,
                    // is taken back out once that ancestor is queued.
                    var childLayers = GetChildLayersContainOnLayerToDelete(layer);
                    foreach (var childLayer in childLayers)
                    {
                        layersToDelete.Remove(childLayer);
                    }
                }
            }
            string str = null;
            foreach (LayerViewModelBase layer in layersToDelete)
            {
                sb.Append("\r\n - " + layer.DisplayName);

                if (layer.Layer is HolderLayer holderLayer)
                {
                    // A holder adds a warning paragraph. With several holders queued, only the
                    // last one's warning is appended.
                    str = "\r\n\r\nYou are about to remove '" + holderLayer.DisplayName + "' "
                        + "holder from the project.\r\n"
                        + "This will delete the holder and all its alignment data will be lost.\r\n"
                        + "Are you sure you want to do so?\r\n\r\n";
                }
                else
                {

                    // GetLayers includes the row itself, hence the minus one. Example: a group
                    // holding two tile layers with one child each counts 5 - 1 = 4 items.
                    var count = GetLayers(layer, false).Count() - 1;
                    if (count > 0)
                    {
                        sb.Append(string.Format(" which contains {0} items", count));
                    }
                }
            }
            // When no holder is queued, str is null and StringBuilder appends nothing.
            sb.Append(str);

            sb.Append(Environment.NewLine + "This action cannot be undone.");
            var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog("Confirm items deletion", sb.ToString(), MessageDialog.ButtonPreset.OKCancel, MessageDialog.DialogIcon.Question);
            // Relabels the preset's buttons; Single requires the preset to have exactly one
            // default and one cancel button.
            dialog.Buttons.Single(button => button.IsDefault).Text = "Delete";
            dialog.Buttons.Single(button => button.IsCancel).Text = "Cancel";
            dialog.ShowDialog();
            if (dialog.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.OK)
            {
                ShowRemoveMessage(string.Format("Deleting {0} items...", layersToDelete.Count));
                removeWorker.RunWorkerAsync();
            }
            else
            {
                layersToDelete.Clear();
            }
        }

        private LayerViewModelBase RemoveLayerInternal(ILayer layer)
        {
            // Works out which row to select after the deletion, before deleting, while the layer
            // is still in the tree. Inside a group that is the parent. For a top-level group it is
            // the next group in project order, or the previous one if it was the last. Example:
            // deleting B from [A, B, C] gives C; deleting C gives B.
            LayerViewModelBase toSelect = null;
            ILayerGroup parentLayer = projectService.CurrentProject.FindParentLayer(layer);
            if (parentLayer != null)
            {
                toSelect = FindViewModel(parentLayer);
            }
            else
            {
                //If this is a top level layer group, select the next or the previous layer group
                var lg = layer as LayerGroup;
                if (lg != null)
                {
                    int currentIndex = projectService.CurrentProject.LayerGroups.IndexOf(lg);
                    int newIndex = currentIndex + 1;
                    if (newIndex < projectService.CurrentProject.LayerGroups.Count)
                    {
                        toSelect = FindViewModel(projectService.CurrentProject.LayerGroups[newIndex]);
                    }
                    else
                    {
                        newIndex = currentIndex - 1;
                        if (newIndex >= 0)
                        {
                            toSelect = FindViewModel(projectService.CurrentProject.LayerGroups[newIndex]);
                        }
                    }
                }
            }

            // Clears the selection before the layer is deleted, so the deleted layer is no longer
            // selected when it leaves the tree.
            SelectionServiceHandler.Select((IEnumerable<ILayer>)null);

            if (layer is HolderLayer)
            {
                // A holder is removed by clearing the project's Holder; every other layer goes
                // through the layers manager.
                projectService.CurrentProject.Holder = null;
            }
            else
            {
                LayersManagerService.DeleteLayer(Maps.Plugins.Data.Adapters.CreateAdapter(layer));
            }

            return toSelect;
        }

        private void RemoveWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker's completion is handed to Synchronize, so the dialog closing and
            // selection happen through that route rather than directly in the worker's completion
            // callback.
            Synchronize(() => RemoveWorkerCompleted(e));
        }

        private void RemoveWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Cleared before anything else, so even a failure below leaves the queue empty for
                // the next deletion.
                layersToDelete.Clear();
                CloseRemoveMessage();
                // DoWork reports failure by putting the exception in Result rather than letting it
                // escape, so the exception is read from Result here instead of from e.Error.
                Exception exception = e.Result as Exception;
                if (exception != null)
                {
                    string message = "Failed to delete layer(s).";
                    Log.Error(message, exception);
                    DialogService.ShowUnexpectedError(message, exception, true);
                }
                else
                {
                    // The row chosen for the last deleted layer is the one that gets selected. If
                    // the neighbour was itself deleted, or nothing was found, the selection stays
                    // cleared.
                    var toSelect = e.Result as LayerViewModelBase;
                    if (toSelect != null)
                    {
                        selectionServiceHandler.Select(toSelect.Layer, false);
                    }
                }
            }
            catch (Exception actual)
            {
                string message = "Failed to delete layer(s).";
                Log.Error(message, actual);
                DialogService.ShowUnexpectedError(message, actual, true);
            }
        }

        /// <summary>
        /// Deletes the queued layers in order and keeps the selection target of the last one. The
        /// first exception stops the remaining deletions and is returned as the result.
        /// </summary>
        private void RemoveWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //this removes layers from other threads so this won't lock up the splashworker if that gets fired
            try
            {
                LayerViewModelBase toSelect = null;
                foreach (var layer in layersToDelete)
                {
                    toSelect = RemoveLayerInternal(layer.Layer);
                }
                e.Result = toSelect;
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }

        public void RemoveLayer(LayerViewModelBase layer)
        {
            // Group rows are called a "layer" and all other rows an "item" in the dialog title and
            // error text.
            string itemNaming = layer is LayerGroupViewModel ? "layer" : "item";
            try
            {
                string dialogMessage;

                if (layer.Layer is HolderLayer holderLayer)
                {
                    dialogMessage = "You are about to remove '" + holderLayer.DisplayName + "' "
                        + "holder from the project.\r\n"
                        + "This will delete the holder and all its alignment data will be lost.\r\n"
                        + "Are you sure you want to do so?";
                }
                else
                {
                    var sb = new System.Text.StringBuilder("Are you sure you want to delete " + layer.DisplayName);
                    // The count includes every descendant, not only direct children. Example: a
                    // group with three tile layers, one of which holds two images, reports five
                    // items.
                    sb.Append(layer.Layers.Count > 0 ? $", which contains {GetLayers(layer, false).Count() - 1} items?" : "?");
                    sb.Append(Environment.NewLine + "This action cannot be undone.");
                    dialogMessage = sb.ToString();
                }
                // Any exception from building the message or starting the worker is logged and
                // shown as a failure to delete.
                RemoveLayerInternal(layer, itemNaming, dialogMessage);
            }
            catch (Exception exc)
            {
                string message = $"Failed to delete {itemNaming}";
                Log.Error(message, exc);
                DialogService.ShowUnexpectedError(message, exc, true);
            }
        }

        public void RemoveGridLayer()
        {
            // Applies only when the current row is a grid-squares layer that passes CanRemove;
            // otherwise the command does nothing.
            if ((CurrentLayer != null) && (CurrentLayer is GridSquaresLayerViewModel) && CanRemove(CurrentLayer))
            {
                string displayName = CurrentLayer.DisplayName;
                try
                {
                    var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog("Confirm item deletion", "Are you sure you want to delete " + displayName + " ?" + Environment.NewLine + "This action cannot be undone.", MessageDialog.ButtonPreset.OKCancel, MessageDialog.DialogIcon.Question);
                    dialog.Buttons.Single(button => button.IsDefault).Text = "Delete";
                    dialog.Buttons.Single(button => button.IsCancel).Text = "Cancel";
                    dialog.ShowDialog();
                    if (dialog.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.OK)
                    {
                        // The grid squares are cleared through the parent layer's Guid, so the
                        // parent is looked up before the task starts.
                        ILayerGroup parentLayer = MapsServices.GetService<IProjectService>().CurrentProject.FindParentLayer(CurrentLayer.Layer);
                        var removeDialog = MapsServices.GetService<IDialogFactoryService>().CreateProgressDialog("Deleting", "Deleting " + CurrentLayer.DisplayName);
                        removeDialog.IsCancelVisible = false;
                        // The task opens the progress dialog and calls ClearSquaresDetected,
                        // passing its progress value multiplied by 100 to UpdateProgress. The
                        // surrounding catch covers only the confirmation and the task's creation
                        // and start, not the work inside the task.
                        Task removeTask = new Task(() =>
                        {
                            removeDialog.ShowDialog();
                            MapsServices.GetService<IGridDetectionService>().ClearSquaresDetected(parentLayer.Guid, (a, o) =>
                            {
                                removeDialog.Content.UpdateProgress(a * 100);
                            }, 0.0);
                        });
                        // The continuation closes the dialog whether the task completes or faults.
                        removeTask.ContinueWith(t => { removeDialog.Close(); });
                        removeTask.Start();
                    }
                }
                catch (Exception e)
                {
                    string message = "Failed to delete " + displayName + ".";
                    Log.Error(message, e);
                    DialogService.ShowUnexpectedError(message, e, true);
                }
            }
        }
          
        /// <summary>
        /// Confirms with the given text and, on OK, queues the single row and starts the worker.
        /// RunWorkerAsync throws InvalidOperationException while the worker is still busy with an
        /// earlier deletion; from RemoveLayer that exception is logged and shown.
        /// </summary>
        void RemoveLayerInternal(LayerViewModelBase layer, string itemNaming, string descriptionMessage)
        {
            var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog($"Confirm {itemNaming} deletion", descriptionMessage, MessageDialog.ButtonPreset.OKCancel, MessageDialog.DialogIcon.Question);
            dialog.Buttons.Single(button => button.IsDefault).Text = "Delete";
            dialog.Buttons.Single(button => button.IsCancel).Text = "Cancel";
            dialog.ShowDialog();
            if (dialog.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.OK)
            {
                layersToDelete.Add(layer);
                ShowRemoveMessage("Deleting " + layer.DisplayName + "...");
                removeWorker.RunWorkerAsync();
            }

        }

        /// <summary>
        /// Splits every selected tile layer row, after a Yes/No confirmation that lists the layers.
        /// Rows of other types are skipped by the type filter. With none selected it throws
        /// InvalidOperationException before any dialog is shown.
        /// </summary>
        public void SplitChannels()
        {
            List<TileLayer> layersToSplit = new List<TileLayer>();
            StringBuilder sb = new StringBuilder();
            foreach (TileLayerViewModel vm in AllLayers<TileLayerViewModel>(true).ToList())
            {
                layersToSplit.Add((TileLayer)vm.Layer);
                sb.Append(vm.DisplayName + "\r\n");
            }
            string message = null;
            if (layersToSplit.Count > 1)
            {
                message = $"Following layers will be split into separate channel layers and then deleted. Do you want to continue?\r\n\r\n{sb}";
            }
            else if (layersToSplit.Count == 1)
            {
                message = "Layer " + layersToSplit[0].DisplayName + " will be split into separate channel layers and then deleted. Do you want to continue?\r\n";
            }
            else
            {
                throw new InvalidOperationException("There are no selected layers to split.");
            }

            var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog("Split channels?", message, MessageDialog.ButtonPreset.YesNo, MessageDialog.DialogIcon.Question);
            dialog.Buttons.Single(button => button.IsDefault).Text = "Split channels";
            dialog.Buttons.Single(button => button.IsCancel).Text = "Cancel";
            dialog.ShowDialog();

            if (dialog.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Yes)
            {
                // The splitter receives the dispatcher of the calling thread along with the
                // project, plugin container and pyramid manager. Its Started, ProgressChanged and
                // Finished events drive the progress dialog.
                TileChannelSplitter splitter = new TileChannelSplitter(projectService.CurrentProject, layersToSplit, Dispatcher.CurrentDispatcher, pluginContainer, imagePyramidManager);
                splitter.Started += Splitter_Started;
                splitter.ProgressChanged += Splitter_ProgressChanged;
                splitter.Finished += Splitter_Finished;
                splitter.Run();
            }
        }

        private void Splitter_Finished(object sender, ChannelSplitFinishedEventArgs e)
        {
            // The resulting group is selected only on success. The dialog is closed in every case,
            // and a failure is logged and shown afterwards.
            if (e.Exception == null && e.TargetGroup != null)
            {
                SelectionServiceHandler.Select(e.TargetGroup, false);
            }
            splitterDialog.Close();
            if (e.Exception != null)
            {
                Log.Error("Channel split failed", e.Exception);
                DialogService.ShowUnexpectedError("Channel split failed", e.Exception, true);
            }
        }

        private void Splitter_ProgressChanged(object sender, ChannelSplitProgressChangedEventArgs e)
        {
            // Writes into the dialog created in Splitter_Started.
            splitterDialog.Content.UpdateProgress(e.ProgressPercentage);
        }

        private void Splitter_Started(object sender, ChannelSplitStartedEventArgs e)
        {
            splitterDialog = MapsServices.GetService<IDialogFactoryService>().CreateProgressDialog("Splitting channels", "Splitting channels");
            splitterDialog.IsCancelVisible = false;
            splitterDialog.ShowDialog();
        }

        public TileLayer CopyTileSet(TileLayer tileLayer, ILayerGroup targetGroup = null)
        {
            // With no explicit target the copy goes into the project's current layer group.
            if (targetGroup == null)
            {
                targetGroup = projectService.CurrentProject.GetCurrentLayerGroup();
            }

            // The name is made unique within the target group, starting from the source layer's
            // display name.
            string name = projectService.CurrentProject.GetUniqueLayerName(targetGroup, tileLayer.DisplayName, true, null);
            return tileLayerService.CopyGrid(tileLayer, targetGroup, name);
        }

        public void CopyLayerGroup(LayerGroup layerGroup)
        {
            // The arguments to Copy decide what the group copy carries over. The copy is then
            // placed next to the original: in the same parent, or among the top-level groups when
            // the original has no parent.
            LayerGroup newGroup = layerGroup.Copy(false, true);
            ILayerGroup parentGroup = projectService.CurrentProject.FindParentLayer(layerGroup);
            projectService.CurrentProject.AssignUniqueLayerName(parentGroup, newGroup, true);
            if (parentGroup != null)
            {
                parentGroup.Layers.Add(newGroup);
            }
            else
            {
                projectService.CurrentProject.LayerGroups.Add(newGroup);
            }
            // Only direct TileLayer children are copied here through CopyTileSet, each into the
            // new group with its own unique name.
            foreach (var child in layerGroup.Layers)
            {
                TileLayer tile = child as TileLayer;
                if (tile != null)
                {
                    CopyTileSet(tile, newGroup);
                }
            }

            newGroup.IsExpanded = true;
            SelectionServiceHandler.Select(newGroup, false);
        }

        public void ExportTileSet(TileLayer tileLayer)
        {
            // Cancelling the save prompt exports nothing. Export errors are logged and shown
            // rather than thrown.
            var promptResults = DialogService.PromptForSaveFile(null, null, tileLayer.DisplayName, "Tile Grid files (*.gridx)|*.gridx", "gridx", true);
            if (promptResults.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.OK)
            {
                try
                {
                    tileLayerService.ExportGrid(tileLayer, promptResults.SelectedFilename);
                }
                catch (Exception e)
                {
                    string message = "Failed to export tile set.";
                    Log.Error(message, e);
                    DialogService.ShowUnexpectedError(message, e, true);
                }
            }
        }

        private void ImportTileSet(ILayer selectedLayer)
        {
            // Picks the target group: the layer itself if it is a LayerGroup, otherwise its
            // parent. No layer means a null target. The expression is typed as ILayerGroup, so
            // this calls the public overload.
            ImportTileSet(selectedLayer == null ? null : (selectedLayer as LayerGroup ?? projectService.CurrentProject.FindParentLayer(selectedLayer)));
        }

        public void ImportTileSet(ILayerGroup targetGroup)
        {
            var promptResults = DialogService.PromptForOpenFile(null, null, string.Empty, "Tile Grid files (*.gridx)|*.gridx", "gridx");
            if (promptResults.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.OK)
            {
                try
                {
                    // The imported layer is selected and the view is centred on it without
                    // animation; a failure is logged and shown.
                    var newLayer = tileLayerService.ImportGrid(targetGroup, promptResults.SelectedFilename);
                    SelectionServiceHandler.Select(newLayer, false);
                    CenterViewOnLayer(newLayer, false);
                }
                catch (Exception e)
                {
                    Log.Error("Error importing tile set", e);
                    DialogService.ShowUnexpectedError("Error importing", e, true);
                }
            }
        }

        public bool IsStageRotationSupported()
        {
            return MicroscopeManager != null && MicroscopeManager.IsStageRotationSupported;
        }

        public bool CanSquareUp(IVisibleLayer visibleLayer)
        {
            // Requires a microscope and single selection. The stage must either already match the
            // layer's rotation within tolerance, or be able to rotate.
            return MicroscopeManager != null && !IsMultiSelect && (TestStageRotation(visibleLayer.StagePosition.GetRotation()) || MicroscopeManager.CanRotateStage);
        }

        private bool TestStageRotation(Rendario.Types.Angle requiredAngle)
        {
            Rendario.Types.Angle current;

            // A stage without an R value is treated as sitting at zero degrees.
            if (MicroscopeManager.CurrentStagePosition.R == null)
            {
                current = new Rendario.Types.Angle(0, Rendario.Types.AngleUnit.Degrees);
            }
            else
            {
                current = MicroscopeManager.CurrentStagePosition.R.Value.ToFeiType();
            }

            IStagePrecision stagePrecision = MicroscopeManager as IStagePrecision;
            Rendario.Types.Angle deltaRbase;

            // Without IStagePrecision or an R precision, a tolerance of 0.01 degrees is used.
            if (stagePrecision == null || stagePrecision.RPrecision == null)
            {
                deltaRbase = new Rendario.Types.Angle(0.01f, Rendario.Types.AngleUnit.Degrees);
            }
            else
            {
                deltaRbase = stagePrecision.RPrecision.Value.ToFeiType();
            }

            Rendario.Types.Angle deltaR = deltaRbase;
            // Compares the absolute difference of the raw angle values with the raw tolerance, so
            // the check passes when the stage is within the tolerance either side of the required
            // angle.
            return Math.Abs((current - requiredAngle).RawValue) <= deltaR.RawValue;
        }

        public void SquareUp(IVisibleLayer visibleLayer)
        {
            if (CanSquareUp(visibleLayer))
            {
                // Queued on the thread pool, so SquareUpThreadProc, including the stage move and
                // the view updates, runs off the calling thread.
                ThreadPool.QueueUserWorkItem(SquareUpThreadProc, visibleLayer);
            }
        }

        private void SquareUpThreadProc(object o)
        {
            try
            {
                IVisibleLayer visibleLayer = (IVisibleLayer)o;

                // transform bounds with transform history
                FovRectangle layerMicroscopeBounds = visibleLayer.GetVisibleBounds();
                // Takes the top-left and top-right corners of the visible bounds in meters. After
                // the transform history is applied, the slope of that top edge gives the layer's
                // on-screen tilt.
                Point[] layerPoints = new Point[] { new Point(layerMicroscopeBounds.Left.Meters, layerMicroscopeBounds.Top.Meters), new Point(layerMicroscopeBounds.Right.Meters, layerMicroscopeBounds.Top.Meters) };
                Matrix matrix = visibleLayer.TransformHistory.Aggregate();
                matrix.Transform(layerPoints);

                // The X distance between the transformed corners. When it is zero the tilt stays 0
                // instead of dividing by zero. Example: corners at (0, 0) and (2, 2) give atan(2 /
                // 2) = π/4.
                double hypot = layerPoints[1].X - layerPoints[0].X;
                double layerTheta = 0;
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(hypot, 0))
                {
                    layerTheta = Math.Atan((layerPoints[1].Y - layerPoints[0].Y) / (hypot));
                }

                // The stage is moved only when its rotation does not already match the layer's
                // stage rotation within tolerance.
                if (MicroscopeManager != null && !TestStageRotation(visibleLayer.StagePosition.GetRotation()))
                {
                    Rendario.Applications.SAL.Position current = MicroscopeManager.CurrentStagePosition.ToSal();

                    var originalRotation = new Rendario.Types.Angle((double)current.R, Rendario.Types.AngleUnit.Radians);
                    var originalX = current.X;
                    var originalY = current.Y;

                    // The target rotation is the layer's tilt added to the rotation the layer was
                    // acquired at.
                    current.R = new Rendario.Common.Quantities.Angle(layerTheta, Rendario.Common.Quantities.AngleUnit.Radians) + visibleLayer.StagePosition.GetRotation().ToQuantity();
                    var angleOffset = originalRotation - visibleLayer.StagePosition.GetRotation();

                    // Rotates the current X and Y by the offset between the stage's present
                    // rotation and the layer's rotation. Example: with an offset of 90°, (1, 0)
                    // becomes (0, 1).
                    current.X = originalX * Math.Cos((double)angleOffset.ToQuantity()) - originalY * Math.Sin((double)angleOffset.ToQuantity());
                    current.Y = originalY * Math.Cos((double)angleOffset.ToQuantity()) + originalX * Math.Sin((double)angleOffset.ToQuantity());

                    // Z and the two tilt axes are cleared so that MoveTo changes only X, Y and
                    // rotation.
                    current.Z = null;
                    current.AT = null;
                    current.BT = null;
                    MicroscopeManager.MoveTo(this, current.ToBaseType());
                }

                // With scan rotation on, the scan angle follows the layer. The viewer itself
                // rotates only when scan rotation is off or not linked with the viewer.
                if (ScanRotationViewModel.ScanRotationEnabled)
                {
                    ScanRotationViewModel.ScanRotationAngle = visibleLayer.LayerRotation;
                }

                if (!ScanRotationViewModel.ScanRotationEnabled || !ScanRotationViewModel.LinkWithViewer)
                {
                    ViewerControlViewModel.RotateView(visibleLayer.LayerRotation);
                }

                // Centring happens last, after any stage move and rotation have been requested.
                CenterViewOnLayer(visibleLayer, true);
            }
            catch (Exception e)
            {
                Log.Error("Exception in SquareUpThreadProc", e);
                DialogService.ShowUnexpectedError("Error Moving Stage", e, true);
            }
        }

        /// <summary>
        /// async void: the prompt's options are forwarded to the import view model, and OnFinished
        /// receives its result once the import completes.
        /// </summary>
        public async void Handle(ImageImportPrompt message)
        {
            var result = await imageImportViewModel.ImportImage(priorityImporter: message.PriorityImporter, initialDirectory: message.InitialDirectory, dialogHeader: message.ImportDialogHeader);
            message.OnFinished(result);
        }

        /// <summary>
        /// Fire-and-forget wrapper used by ImportImageCommand; the import result is discarded.
        /// </summary>
        public async void ImportImage(ImporterType priorityImporter = ImporterType.None, string initialDirectory = null)
        {
            await imageImportViewModel.ImportImage(priorityImporter: priorityImporter, initialDirectory: initialDirectory);
        }

        public IMapsCommand ImportTileSetCommand
        {
            get;
            private set;
        }

        public IMapsCommand ImportImageCommand
        {
            get;
            private set;
        }

        public void ResetTileLayer(TileLayer layer)
        {
            // Registration and queued pyramid updates are stopped before Reset is called.
            stitchManager.StopRegistration(layer);
            imagePyramidManager.StopQueuedPyramidUpdates(layer);
            layer.Reset(projectService.CurrentProject.FileSystemLocation);
            // Remembers each channel's group Guid, unregisters and removes every channel
            // definition with its histogram, then adds one fresh definition per old channel in the
            // same group. Example: channels in groups [g1, g1, g2] become three new definitions
            // with groups [g1, g1, g2].
            int count = layer.ChannelDefinitions.Count;
            List<Guid> saveChannelGroupGuids = new List<Guid>(count);
            for (int i = 0; i < count; ++i)
            {
                saveChannelGroupGuids.Add(layer.ChannelDefinitions[i].GroupGuid);
            }
            while (layer.ChannelDefinitions.Count > 0)
            {
                HistogramService.UnregisterHistogram(layer.ChannelDefinitions[0].Guid);
                layer.ChannelDefinitions.RemoveAt(0);
            }
            for (int i = 0; i < count; i++)
            {
                ChannelDefinition cdef = new ChannelDefinition();
                cdef.GroupGuid = saveChannelGroupGuids[i];
                layer.ChannelDefinitions.Add(cdef);
            }
            UpdateState();
        }

        private bool CanMove(LayerViewModelBase vm)
        {
            // Reordering requires single selection, the Move permission and a valid license for
            // the row.
            return !IsMultiSelect && vm.Layer.Permissions.HasFlag(LayerPermission.Move) && vm.IsLicensed(LicenseService);
        }

        public bool CanMoveDown(LayerViewModelBase vm)
        {
            if (CanMove(vm))
            {
                ILayerGroup parent = projectService.CurrentProject.FindParentLayer(vm.Layer);
                if (parent != null)
                {
                    // "Down" means a lower index in the parent's Layers. Index 0 cannot move down,
                    // and a layer not found in its parent gives -1, which also returns false.
                    if (parent.Layers.IndexOf(vm.Layer) > 0)
                    {
                        return true;
                    }
                }
                else
                {
                    // A top-level row that is not a LayerGroup casts to null, IndexOf returns -1,
                    // and the answer is false.
                    if (projectService.CurrentProject.LayerGroups.IndexOf(vm.Layer as LayerGroup) > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool CanMoveUp(LayerViewModelBase vm)
        {
            if (CanMove(vm))
            {
                ILayerGroup parent = projectService.CurrentProject.FindParentLayer(vm.Layer);
                if (parent != null)
                {
                    // "Up" means a higher index; the last index cannot move up.
                    if (parent.Layers.IndexOf(vm.Layer) < parent.Layers.Count - 1)
                    {
                        return true;
                    }
                }
                else
                {
                    if (projectService.CurrentProject.LayerGroups.IndexOf(vm.Layer as LayerGroup) < projectService.CurrentProject.LayerGroups.Count - 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void MoveToBack(ILayer layer)
        {
            // Index 0 is the back. Nested layers move through the layers manager, while top-level
            // groups move within the project collection, which updates the tree through
            // LayerGroups_CollectionChanged.
            ILayerGroup parentLayer = projectService.CurrentProject.FindParentLayer(layer);

            if (parentLayer != null)
            {
                LayersManagerService.MoveLayer(Maps.Plugins.Data.Adapters.CreateAdapter(layer), Maps.Plugins.Data.Adapters.CreateAdapter(parentLayer), 0);
            }
            else
            {
                projectService.CurrentProject.LayerGroups.Move(projectService.CurrentProject.LayerGroups.IndexOf(layer as LayerGroup), 0);
            }

            // The moved layer is selected again after every move method.
            SelectionServiceHandler.Select(layer, false);
        }

        public void MoveDown(ILayer layer)
        {
            ILayerGroup parentLayer = projectService.CurrentProject.FindParentLayer(layer);

            if (parentLayer != null)
            {
                // Swaps the layer with the neighbour one index below.
                LayersManagerService.MoveLayer(Maps.Plugins.Data.Adapters.CreateAdapter(layer), Maps.Plugins.Data.Adapters.CreateAdapter(parentLayer), parentLayer.Layers.IndexOf(layer) - 1);
            }
            else
            {
                int index = projectService.CurrentProject.LayerGroups.IndexOf(layer as LayerGroup);
                projectService.CurrentProject.LayerGroups.Move(index, index - 1);
            }

            SelectionServiceHandler.Select(layer, false);
        }

        public void MoveUp(ILayer layer)
        {
            ILayerGroup parentLayer = projectService.CurrentProject.FindParentLayer(layer);

            if (parentLayer != null)
            {
                LayersManagerService.MoveLayer(Maps.Plugins.Data.Adapters.CreateAdapter(layer), Maps.Plugins.Data.Adapters.CreateAdapter(parentLayer), parentLayer.Layers.IndexOf(layer) + 1);
            }
            else
            {
                // The same one-step move as MoveDown, but for top-level groups within the project
                // collection.
                int index = projectService.CurrentProject.LayerGroups.IndexOf(layer as LayerGroup);
                projectService.CurrentProject.LayerGroups.Move(index, index + 1);
            }

            SelectionServiceHandler.Select(layer, false);
        }

        public void MoveToFront(ILayer layer)
        {
            ILayerGroup parentLayer = projectService.CurrentProject.FindParentLayer(layer);

            if (parentLayer != null)
            {
                // The last index of the parent is the front.
                LayersManagerService.MoveLayer(Maps.Plugins.Data.Adapters.CreateAdapter(layer), Maps.Plugins.Data.Adapters.CreateAdapter(parentLayer), parentLayer.Layers.Count - 1);
            }
            else
            {
                projectService.CurrentProject.LayerGroups.Move(projectService.CurrentProject.LayerGroups.IndexOf(layer as LayerGroup), projectService.CurrentProject.LayerGroups.Count - 1);
            }

            SelectionServiceHandler.Select(layer, false);
        }

        /// <summary>
        /// The index refers to the parent's Layers for nested layers, or to the project's
        /// LayerGroups for top-level groups.
        /// </summary>
        public void MoveToIndex(ILayer layer, int index)
        {
            ILayerGroup parentLayer = projectService.CurrentProject.FindParentLayer(layer);

            if (parentLayer != null)
            {
                LayersManagerService.MoveLayer(Maps.Plugins.Data.Adapters.CreateAdapter(layer), Maps.Plugins.Data.Adapters.CreateAdapter(parentLayer), index);
            }
            else
            {
                int currentIndex = projectService.CurrentProject.LayerGroups.IndexOf(layer as LayerGroup);
                projectService.CurrentProject.LayerGroups.Move(currentIndex, index);
            }

            SelectionServiceHandler.Select(layer, false);
        }

        public bool CanDriveTo(IVisibleLayer layer)
        {
            // Requires a connected microscope, no system lock and single selection; the layer
            // argument is not consulted.
            return MicroscopeManager != null && MicroscopeManager.IsConnected && !SystemLockService.IsLocked && !IsMultiSelect;
        }

        public void DriveTo(IVisibleLayer layer)
        {
            try
            {
                if (CanDriveTo(layer))
                {
                    // The layer's stage X and Y are moved through its transform history, so the
                    // stage drives to where the layer is shown now, not where it was acquired.
                    Point[] points = new Point[] { new Point(layer.StagePosition.X.Value, layer.StagePosition.Y.Value) };

                    Matrix matrix = layer.TransformHistory.Aggregate();
                    matrix.Transform(points);
                    Matrix matrix2 = new Matrix();
                    Rendario.Applications.Perseus.Base.Types.Position microscopePosition = new Rendario.Applications.Perseus.Base.Types.Position();

                    double currentMicroscopeTheta = 0;
                    // When the stage cannot rotate, its current angle counts as zero, so only the
                    // layer's own rotation is applied.
                    if (MicroscopeManager != null && MicroscopeManager.CanRotateStage)
                    {
                        // If stage rotation is supported
                        // calculate stage rotation angle between current microscope position and a target layer position
                        currentMicroscopeTheta = MicroscopeManager.CurrentStagePosition.R.Value.Degrees;
                    }

                    // Calculate target theta
                    double targetTheta = 0;
                    if (layer.StagePosition.HasR)
                    {
                        targetTheta = layer.StagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees);
                    }
                    // Rotates the target point by the difference between the layer's rotation and
                    // the stage's current rotation. Example: layer at 90°, stage at 0°, and point
                    // (1, 0) give (0, 1).
                    matrix2.Rotate(targetTheta - currentMicroscopeTheta);
                    matrix2.Transform(points);

                    Rendario.Applications.Perseus.Base.Types.Length? x = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(points[0].X);
                    Rendario.Applications.Perseus.Base.Types.Length? y = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(points[0].Y);
                    Rendario.Applications.Perseus.Base.Types.Length? z = null;
                    Rendario.Applications.Perseus.Base.Types.Angle? r = null;
                    Rendario.Applications.Perseus.Base.Types.Angle? t = null;
                    Rendario.Applications.Perseus.Base.Types.Angle? s = null;
                    // Only X and Y are set; the other axes are null and are left to the microscope
                    // manager.
                    microscopePosition = new Rendario.Applications.Perseus.Base.Types.Position(x, y, z, r, t, s);
                    MicroscopeManager.MoveToAsync(this, microscopePosition);
                }
            }
            catch (Exception e)
            {
                // Errors, such as a missing stage X or Y value, are logged and shown as a warning
                // instead of escaping.
                Log.Error("Error driving to a layer: " + layer.DisplayName, e);
                DialogService.ShowMessage("Error driving to " + layer.DisplayName, e.Message, MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Warning);
            }
        }

        public void SaveNavCamAlignment(IVisibleLayer navCamLayer)
        {
            // Stores the navcam layer's transform history as the navigation image alignment
            // setting.
            configurationService.GetSettings<INavigationSettings>().NavigationImageAlignment = navCamLayer.TransformHistory;

        }

        public void DragOver(IDropInfo dropInfo)
        {
            // By default the dragged items are the selected rows without selected ancestors. When
            // the row under the pointer is not among them, it becomes the only source and is
            // selected.
            IEnumerable<LayerViewModelBase> sourceItems = GetNotNestedLayers();
            LayerViewModelBase draggedLayer = dropInfo.DragInfo?.Data as LayerViewModelBase;
            if (draggedLayer != null && !sourceItems.Contains(draggedLayer))
            {
                sourceItems = new List<LayerViewModelBase> { draggedLayer };
                selectionServiceHandler.Select(draggedLayer.Layer, false);
            }
            LayerViewModelBase target = dropInfo.TargetItem as LayerViewModelBase;

            // Rejects an empty source, a missing target, dropping onto one of the sources, and
            // dropping into a descendant of a dragged group.
            if (sourceItems == null || sourceItems.Count() == 0 || target == null
                || sourceItems.Contains(target)
                || sourceItems.Any(sourceLayer => IsLayerInsideGroup(target.Layer, sourceLayer.Layer)))
            {
                dropInfo.Effects = DragDropEffects.None;
                return;
            }

            var targetParent = GetParentLayer(target);

            // TargetItemCenter in InsertPosition means dropping onto the row, which needs the
            // target to accept drops. Before and after compare the whole value, so they apply only
            // to pure insertion between rows.
            if (sourceItems.Any(source => !source.ValidDragSource) || ((dropInfo.InsertPosition & RelativeInsertPosition.TargetItemCenter) == RelativeInsertPosition.TargetItemCenter && !target.ValidDropTarget))
            {
                dropInfo.Effects = DragDropEffects.None;
                return;
            }

            // Disable dragging non-group into root
            if ((dropInfo.InsertPosition & RelativeInsertPosition.TargetItemCenter) == 0)
            {
                // Without the center flag, any non-group source next to a top-level row is
                // refused, so only groups can sit at the top level.
                if (sourceItems.Any(source => !(source is LayerGroupViewModel)) && projectService.CurrentProject.FindParentLayer(target.Layer) == null)
                {
                    dropInfo.Effects = DragDropEffects.None;
                    return;
                }
            }

            // Disable dragging images and tile layers into holder as root elements
            if ((dropInfo.InsertPosition & RelativeInsertPosition.TargetItemCenter) == RelativeInsertPosition.TargetItemCenter)
            {
                if (!(target is LayerGroupViewModel))
                {
                    if (sourceItems.Any(source => source is TileLayerViewModel || source is ImagePyramidLayerViewModel || source is LargeImageLayerViewModel))
                    {
                        dropInfo.Effects = DragDropEffects.None;
                        return;
                    }
                }
            }

            // Disable inserting tile layer into root
            if (dropInfo.InsertPosition == RelativeInsertPosition.BeforeTargetItem || dropInfo.InsertPosition == RelativeInsertPosition.AfterTargetItem)
            {
                // targetParent is null for a top-level target, so a tile layer cannot be inserted
                // beside a top-level group either.
                if (!(targetParent is LayerGroupViewModel))
                {
                    if (sourceItems.Any(source => source is TileLayerViewModel))
                    {
                        dropInfo.Effects = DragDropEffects.None;
                        return;
                    }
                }
            }

            // Disable drag and drop non group into group
            if ((dropInfo.InsertPosition & RelativeInsertPosition.TargetItemCenter) == RelativeInsertPosition.TargetItemCenter)
            {
                if (!(target is LayerGroupViewModel))
                {
                    if (sourceItems.Any(source => source is LayerGroupViewModel))
                    {
                        dropInfo.Effects = DragDropEffects.None;
                        return;
                    }
                }
            }

            // Disable inserting group next to a layer whose parent is not a group
            if (dropInfo.InsertPosition == RelativeInsertPosition.BeforeTargetItem || dropInfo.InsertPosition == RelativeInsertPosition.AfterTargetItem)
            {
                if (targetParent != null && !(targetParent is LayerGroupViewModel))
                {
                    if (sourceItems.Any(source => source is LayerGroupViewModel))
                    {
                        dropInfo.Effects = DragDropEffects.None;
                        return;
                    }
                }
            }

            // Reaching here means every rule passed. The source list is stored in DragInfo.Data so
            // that Drop moves exactly what DragOver validated.
            dropInfo.Effects = DragDropEffects.Move;
            dropInfo.DragInfo.Data = sourceItems;

            if ((dropInfo.InsertPosition & RelativeInsertPosition.TargetItemCenter) == RelativeInsertPosition.TargetItemCenter)
            {
                // Dropping onto a row highlights it; inserting between rows shows an insertion
                // line.
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
            }
            else
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            }
        }

        /// <summary>
        /// Moves each validated source according to the insert position, then restores the
        /// selection that was present before the move. The loop ends at the first null source or at
        /// the target itself. Dropping a layer next to a row whose parent is that layer returns
        /// early without restoring the selection.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            if (dropInfo.TargetItem == null)
            {
                return;
            }

            // Relies on DragOver having replaced Data with the source list; any other Data type
            // makes this cast throw.
            var sourceItems = (IEnumerable<LayerViewModelBase>)dropInfo.DragInfo.Data;
            var target = dropInfo.TargetItem as LayerViewModelBase;
            List<ILayer> selectedLayersBeforeMove = AllLayers<LayerViewModelBase>(selectedOnly: true)
                .Select(layer => layer.Layer).ToList();

            int insertCounter = 0;

            foreach (var source in sourceItems)
            {
                if (source == null)
                {
                    break;
                }
                if (source.Equals(target))
                {
                    break;
                }
                // Each move holds the lock on the current project while parents and indexes are
                // computed and the layer is moved.
                lock (ProjectManagerService.CurrentProject)
                {
                    ILayerGroup originalParent = projectService.CurrentProject.FindParentLayer(target.Layer);
                    if (source.Layer.Equals(originalParent))
                    {
                        //Don't allow merging layer with parent
                        return;
                    }

                    // Dropping into a group
                    if ((dropInfo.InsertPosition & RelativeInsertPosition.TargetItemCenter) == RelativeInsertPosition.TargetItemCenter)
                    {
                        // Dropping onto a row makes it the new container, through MoveTo. The
                        // source then takes its visibility from the target's Visible and Enabled
                        // flags.
                        MoveTo(source.Layer, target.Layer);
                        source.Layer.UpdateVisibilityFromParent(target.Visible && target.Enabled);
                    }
                    else
                    {
                        // Put the source into the target's parent
                        SelectionServiceHandler.Select(originalParent);
                        // For a nested target, newIndex starts at the target's index in the shared
                        // parent. insertCounter spreads several dropped sources across consecutive
                        // slots. Example: in [a, b, c, d], dropping x and y from another group
                        // before c (index 2) moves x to 3 and y to 4.
                        if (originalParent != null)
                        {
                            // Source layer is somewhere in the layers (Before or after the target layer)
                            int newIndex = originalParent.Layers.IndexOf(target.Layer);

                            // BeforeTargetItem - Moving down
                            if (dropInfo.InsertPosition == RelativeInsertPosition.BeforeTargetItem)
                            {

                                //Layers are equal - items are inserting in order
                                //If layer doesnt't compose with source layer or when the target layer is already after source layer or when current index is mor then index of source, the index is not decremented
                                //Else the index is decremented
                                // To prevent situation where before and after layer are equal but are inserted to tree at strictly same position
                                if (!originalParent.Layers.Contains(source.Layer) || newIndex == originalParent.Layers.IndexOf(source.Layer) - 1 || newIndex < originalParent.Layers.IndexOf(source.Layer))
                                {
                                    // Dragging layer into the group
                                    newIndex += insertCounter + 1;
                                    insertCounter++;
                                }
                                else if (originalParent.Layers.Contains(source.Layer) && newIndex == originalParent.Layers.Count - insertCounter - 1)
                                {
                                    //Dragging several layers to the top position
                                    newIndex += insertCounter;
                                    insertCounter++;
                                }
                            }
                            else
                            {
                                // Dragging layer up the tree
                                if (originalParent.Layers.Contains(source.Layer))
                                {
                                    // Both conditions amount to the target sitting above the
                                    // source's index, so one is subtracted. Example: in [a, b, c,
                                    // d], dropping a after c moves it to index 1.
                                    if (newIndex == originalParent.Layers.IndexOf(source.Layer) + 1 || newIndex > originalParent.Layers.IndexOf(source.Layer))
                                    {
                                        newIndex--;
                                    }
                                }

                            }
                            LayersManagerService.MoveLayer(Maps.Plugins.Data.Adapters.CreateAdapter(source.Layer), Maps.Plugins.Data.Adapters.CreateAdapter(originalParent), newIndex);
                            // The moved layer takes its visibility from the new parent's own and
                            // inherited visibility.
                            source.Layer.UpdateVisibilityFromParent(originalParent.Visible && originalParent.ParentVisible);
                            continue;
                        }
                        // Source layer is group and is in layer group list
                        if (projectService.CurrentProject.LayerGroups.Contains(target.Layer) && !projectService.CurrentProject.LayerGroups.Contains(source.Layer))
                        {
                            // Put into parent, drop to top element, will move into the current element
                            if (!(source is LayerGroupViewModel))
                            {
                                continue;
                            }
                            int indexOfDropTarget = projectService.CurrentProject.LayerGroups.IndexOf(target.Layer as LayerGroup);
                            if (dropInfo.InsertPosition == RelativeInsertPosition.BeforeTargetItem)
                            {
                                indexOfDropTarget++;
                            }
                            LayersManagerService.MoveLayer(Maps.Plugins.Data.Adapters.CreateAdapter(source.Layer), Maps.Plugins.Data.Adapters.CreateAdapter(originalParent), indexOfDropTarget);
                            source.Layer.UpdateVisibilityFromParent(true);
                            continue;
                        }
                        // Source layer is in layer group list but can be inserted into a layer

                        LayerGroup sourceGroup = source.Layer as LayerGroup;

                        // Both layers are top-level groups here. Before means one index higher in
                        // project order and After one lower, adjusted for the gap left by the
                        // source. Example: in [A, B, C, D], moving D before A gives Move(3, 1),
                        // resulting in [A, D, B, C], shown as C, B, D, A.
                        int sourceGroupIndexBeforeMove = projectService.CurrentProject.LayerGroups.IndexOf(sourceGroup);
                        int targetIndexBeforeMove = projectService.CurrentProject.LayerGroups.IndexOf(target.Layer as LayerGroup);

                        if (sourceGroupIndexBeforeMove > targetIndexBeforeMove && dropInfo.InsertPosition == RelativeInsertPosition.BeforeTargetItem)
                        {
                            targetIndexBeforeMove++;
                        }
                        else if (sourceGroupIndexBeforeMove < targetIndexBeforeMove && dropInfo.InsertPosition != RelativeInsertPosition.BeforeTargetItem)
                        {
                            targetIndexBeforeMove--;
                        }

                        projectService.CurrentProject.LayerGroups.Move(sourceGroupIndexBeforeMove, targetIndexBeforeMove);
                    }
                }
            }

            // Restores the selection captured before the move, since the moves above select
            // parents along the way.
            selectionServiceHandler.Select(selectedLayersBeforeMove);
        }

        public void MoveTo(ILayer sourceLayer, ILayer targetLayer)
        {
            // Dropping onto a group appends the source, with a null index. Dropping onto another
            // layer places the source at that layer's index in its parent, one further along when
            // the source comes from outside that parent.
            lock (projectService.CurrentProject)
            {
                ILayerGroup parentGroup;
                int? index = null;
                var newGroup = targetLayer as ILayerGroup;
                if (newGroup != null)
                {
                    parentGroup = newGroup;
                }
                else
                {
                    parentGroup = projectService.CurrentProject.FindParentLayer(targetLayer) ?? targetLayer as ILayerGroup;
                    int indexOfSourceLayer = parentGroup.Layers.IndexOf(sourceLayer);
                    index = parentGroup.Layers.IndexOf(targetLayer);
                    if (indexOfSourceLayer < 0)
                    {
                        index = index + 1;
                    }
                }


                //Select current layer group (cannot select items within two groups)
                SelectionServiceHandler.Select(parentGroup);

                LayersManagerService.MoveLayer(Maps.Plugins.Data.Adapters.CreateAdapter(sourceLayer), Maps.Plugins.Data.Adapters.CreateAdapter(parentGroup), index);

                SelectionServiceHandler.Select(sourceLayer);
            }
        }

        /// <summary>
        /// Walks the parent group's children recursively and returns true when the layer is any
        /// descendant of it. A parent that is not a group gives false.
        /// </summary>
        bool IsLayerInsideGroup(ILayer layer, ILayer parent)
        {
            if (parent is ILayerGroup)
            {
                ILayerGroup group = (ILayerGroup)parent;
                if (group.Layers.Contains(layer))
                {
                    return true;
                }
                foreach (var child in group.Layers)
                {
                    if (IsLayerInsideGroup(layer, child))
                    {
                        return true;
                    }
                }

            }

            return false;
        }

        public string GetCurrentLayerName()
        {
            // Null when there is no current layer.
            return CurrentLayer?.DisplayName;
        }

        protected override void OnDispose(bool disposing)
        {
            // Unhooks the service, job director, project watcher, viewer, worker and project
            // collection handlers, and the current layer's handlers, then disposes the group view
            // models and both template view models before the base class runs.
            if (disposing)
            {
                LayerLockService.LockChanged -= LayerLockService_LockChanged;
                SelectionService.SelectedLayersChanged -= SelectionService_SelectedLayersChanged;
                AcquisitionJobDirector.QueuedJobsChanged -= JobDirector_QueuedJobsChanged;
                AcquisitionJobDirector.StateChanged -= JobDirector_StateChanged;
                ProjectManager.CurrentProjectChanged -= ProjectManager_CurrentProjectChanged;
                ProjectWatcher.CurrentLayerChanged -= ProjectWatcher_CurrentLayerChanged;
                ViewerControlViewModel.PropertyChanged -= ViewerControlViewModel_PropertyChanged;
                removeWorker.DoWork -= RemoveWorker_DoWork;
                removeWorker.RunWorkerCompleted -= RemoveWorker_RunWorkerCompleted;
                WorkflowService.PropertyChanged -= WorkflowService_PropertyChanged;

                if (projectService.CurrentProject != null)
                {
                    projectService.CurrentProject.LayerGroups.CollectionChanged -= LayerGroups_CollectionChanged;
                }

                if (currentLayer != null)
                {
                    currentLayer.PropertyChanged -= CurrentLayer_PropertyChanged;

                    ILock currentLock = LayerLockService[currentLayer.Layer.Guid];
                    if (currentLock != null)
                    {
                        currentLock.IsLockedChanged -= CurrentLayer_LockStateChanged;
                    }
                }
                ClearLayerGroups();
                ActiveTemplateViewModel.Dispose();
                TileSetTemplatesViewModel.Dispose();

            }

            base.OnDispose(disposing);
        }
    }
}
