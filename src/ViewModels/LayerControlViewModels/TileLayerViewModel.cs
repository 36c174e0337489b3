/*
 * Drives one tile set's row in the layer control, keeping its enable flags, icon, progress and
 * template menu in step with the layer and the surrounding application. The constructor pulls
 * services from MapsServices, subscribes to project-watcher, job, template and application events,
 * and OnDispose removes those same subscriptions. Project-watcher changes are routed by property
 * name into progress, icon, plane/channel and grid-detection updates. Refresh recomputes the
 * command enable flags from permissions, licenses, multi-select and offline state. Commands act on
 * the layer directly, queue jobs on the processing or acquisition job directors, or delegate to
 * the layer control view model.
 */
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Threads;
using Maps.Common.Types;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using Maps.UI.ViewModels.Dialogs;
using Maps.UI.ViewModels.Messages;
using Maps.UI.ViewModels.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Windows;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
	/// <summary>
	/// Extends the multi-channel layer row with tile-set behaviour; every handler filters incoming
	/// events by this instance's TileLayer because the watchers and services report on all layers.
	/// </summary>
	public class TileLayerViewModel : MultiChannelVisibleLayerViewModel
	{
		#region Constants

		/// <summary>
		/// Progress is treated as finished when the decimal helper judges it equal to this value
		/// within 0.0001, so tiny floating-point shortfalls still count as complete.
		/// </summary>
		private const double CompletedValue = 1.0;

		#endregion

		#region Fields

		private readonly ZStackBrowserViewModel zStackBrowserViewModel;
		/// <summary>
		/// Looked up from the layers manager service by the layer's Guid and cast with 'as', so it
		/// is null if the found layer is not an ITileLayer; it is what the tile layer managers and
		/// MarkAsDone receive.
		/// </summary>
		private readonly ITileLayer tileLayer;
        /// <summary>
        /// Parsed once from the OfflinePluginGuid app setting; Guid.Parse throws during
        /// construction if the setting is absent or not a valid Guid.
        /// </summary>
        private readonly Guid offlineGuid;

        /// <summary>
        /// The container's currently active manager; save-template and copy are only enabled when
        /// it exists and can serve this layer.
        /// </summary>
        private readonly ITileLayerManager activeTileLayerManager;

        /// <summary>
        /// The manager for this specific layer; when it is null the layer counts as offline and
        /// CanAlign falls back to allowing only the default alignment.
        /// </summary>
        private readonly ITileLayerManager tileLayerManager;

        private readonly ISelectionServiceHandler selectionServiceHandler;

		private readonly IApplicationService applicationService;

        private readonly IStitchingService stitchingService;

        private readonly IGridDetectionService gridDetectionService;

        private readonly ITileLayerService tileLayerService;

        private readonly IJobTaskServiceHandler jobServiceHandler;
        private readonly IDialogService dialogService;

        private bool isTimeSeries;
		private bool acquisitionProgressVisible;
		private double acquisitionProgress;
		private bool currentlyProcessing;
		private bool acquisitionCompleted;
		private bool registrationCompleted;
		private string iconType;
		private bool canFallbackAlignmentTo2Point;
		private bool deleteEnabled;
		private bool showGridLinesEnabled;
        private bool stitchEnabled;
        private bool stitchIsVisible;
		private bool copyTileSetEnabled;
		private bool saveTemplateEnabled;
		private bool exportTileSetEnabled;
		private bool squareUpEnabled;
		private bool squareUpVisible;
		private List<TemplateMenuItem> templateItems;

        /// <summary>
        /// Kept as a field because it is opened in ResetTileSet and closed later by the background
        /// worker's completion handler.
        /// </summary>
        private IProgressDialogViewModel<IProgressContentViewModel> resetWorkDialog;
		#endregion

		#region Properties

		/// <summary>
		/// Casts the base Layer with 'as', so this yields null only if the base holds something
		/// other than a TileLayer; the constructor always passes one.
		/// </summary>
		public TileLayer TileLayer
		{
			get { return Layer as TileLayer; }
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Order matters here: services and managers must be assigned before the closing calls to
		/// Refresh, SetDefaultLayerIcon, SetGridDetectionVisibility and UpdateProgress, since those
		/// read activeTileLayerManager, tileLayerManager, offlineGuid and gridDetectionService.
		/// </summary>
		public TileLayerViewModel(LayerControlViewModel layerControlViewModel, TileLayer layer)
			: base(layerControlViewModel, layer)
		{
			applicationService = Common.Services.MapsServices.GetService<IApplicationService>();
            selectionServiceHandler = Common.Services.MapsServices.GetService<ISelectionServiceHandler>();
			// These three watcher subscriptions are undone in OnDispose; any new subscription
			// added here needs a matching removal there.
			layerControlViewModel.ProjectWatcher.TileLayerChanged += ProjectWatcher_TileLayerChanged;
			layerControlViewModel.ProjectWatcher.TileLayerReset += ProjectWatcher_TileLayerReset;
			layerControlViewModel.ProjectWatcher.TileChanged += ProjectWatcher_TileChanged;
            tileLayerService = Common.Services.MapsServices.GetService<ITileLayerService>();
            stitchingService = Common.Services.MapsServices.GetService<IStitchingService>();
            gridDetectionService = Common.Services.MapsServices.GetService<IGridDetectionService>();
            // Kept as a local because only the RequestTasksControlCommand lambda below needs it;
            // the lambda captures it.
            IEventAggregator eventAggregator = Common.Services.MapsServices.GetService<IEventAggregator>();
            dialogService = Common.Services.MapsServices.GetService<IDialogService>();

			tileLayer = Common.Services.MapsServices.GetService<ILayersManagerService>().FindLayer(Layer.Guid) as ITileLayer;
            offlineGuid = Guid.Parse(ConfigurationManager.AppSettings["OfflinePluginGuid"]);

			// Commands with a CanExecute predicate only re-query it when their CanExecuteChanged
			// is raised, which Refresh does for ResetTileSetCommand.
			ClearAlignmentCommand = new MapsCommand(_ => ClearAlignment(), () => CanClearAlignment, "ClearAlignmentCommand");
			FallbackAlignmentTo2PointCommand = new MapsCommand(param => FallbackAlignmentTo2Point(), "FallbackAlignmentTo2PointCommand");
			DeleteCommand = new MapsCommand(_ => Delete(), "DeleteCommand");
			CopyTileSetCommand = new MapsCommand(_ => CopyTileSet(), "CopyTileSetCommand");
			ExportTileSetCommand = new MapsCommand(_ => ExportTileSet(), "ExportTileSetCommand");
			ResetTileSetCommand = new MapsCommand(_ => ResetTileSet(), CanResetTileSetCommandExecute, "ResetTileSetCommand");
            MarkAsDoneCommand = new MapsCommand(_ => MarkAsDone(), CanMarkAsDoneCommandExecute, "MarkAsDoneCommand");
            // TileLayer is read when the command runs or is queried, not captured at construction.
            RegistrationCommand = new MapsCommand(_ => OnRequestShowRegistrationDialog(TileLayer), () => CanShowRegistrationDialog(TileLayer), "RegistrationCommand");
			StitchCommand = new MapsCommand(_ => Stitch(), "StitchCommand");
            DetectGridBarCommand = new MapsCommand(_ => DetectGridBar(), CanDetectGridBarExecute, "DetectGridBarCommand");
			DeepFocusCommand = new MapsCommand(_ => DeepFocus(), CanDoDeepFocus, "DeepFocusCommand");
			SaveAndSetAsDefaultTemplateCommand = new MapsCommand(_ => SaveAndSetAsDefaultTemplate(), "SaveAndSetAsDefaultTemplateCommand");
			RequestTasksControlCommand = new MapsCommand(_ => { eventAggregator.PublishOnCurrentThread(new RequestShowTaskControl()); }, "RequestTasksControlCommand");
            SquareUpTileSetCommand = new MapsCommand(_ => SquareUpTileSet(), "SquareUpTileSetCommand");
            
            jobServiceHandler = MapsServices.Current.GetService<IJobTaskServiceHandler>();
			jobServiceHandler.JobTaskStateChanged += BackgroundTaskStatusChange;

			tileLayerService.TemplateAdded += TileLayerManager_TemplateAdded;
			tileLayerService.TemplateRemoved += TileLayerManager_TemplateRemoved;
			tileLayerService.TemplatesChanged += TileLayerManager_TemplatesChanged;
			layerControlViewModel.TileSetTemplatesViewModel.IsDefaultChanged += TileSetTemplatesViewModel_IsDefaultChanged;

			// Both events clear preview tiles using the current project's folder, so the clear
			// must happen while the old project is still current.
			applicationService.Closing += RemovePreviewTileLayers;
			applicationService.CurrentProjectChanging += RemovePreviewTileLayers;

			activeTileLayerManager = layerControlViewModel.PluginContainer.GetCurrentService<ITileLayerManager>();
            tileLayerManager = layerControlViewModel.PluginContainer.GetTileLayerManager(layer);

			zStackBrowserViewModel = layerControlViewModel.ZStackBrowserViewModel;

			// A single time frame is not a series: TimeFrames of 1 gives false, 2 or more gives
			// true.
			IsTimeSeries = TileLayer.TimeFrames > 1;
            StitchIsVisible = !LayerControlViewModel.PerseusApplicationInfo.IsOfflineViewer;

			// Starts visible; UpdateProgress below hides it again if the layer is already fully
			// acquired.
			AcquisitionProgressVisible = true;
			
			Refresh();
			SetDefaultLayerIcon();
			SetGridDetectionVisibility();
			UpdateProgress();
		}

		#endregion

		/// <summary>
		/// Detaches from the services and watchers that outlive this row, mirroring every
		/// subscription made in the constructor, before the base class disposes.
		/// </summary>
		protected override void OnDispose(bool disposing)
		{
			if (disposing)
			{
				LayerControlViewModel.ProjectWatcher.TileLayerChanged -= ProjectWatcher_TileLayerChanged;
				LayerControlViewModel.ProjectWatcher.TileLayerReset -= ProjectWatcher_TileLayerReset;
				LayerControlViewModel.ProjectWatcher.TileChanged -= ProjectWatcher_TileChanged;
				LayerControlViewModel.TileSetTemplatesViewModel.IsDefaultChanged -= TileSetTemplatesViewModel_IsDefaultChanged;

				jobServiceHandler.JobTaskStateChanged -= BackgroundTaskStatusChange;

				tileLayerService.TemplateAdded -= TileLayerManager_TemplateAdded;
				tileLayerService.TemplateRemoved -= TileLayerManager_TemplateRemoved;
				tileLayerService.TemplatesChanged -= TileLayerManager_TemplatesChanged;

			    applicationService.Closing -= RemovePreviewTileLayers;
			    applicationService.CurrentProjectChanging -= RemovePreviewTileLayers;
			}

			base.OnDispose(disposing);
		}
		  
		/// <summary>
		/// Dropping the cached menu makes the next TemplateItems read rebuild it with the new
		/// default state.
		/// </summary>
		private void TileSetTemplatesViewModel_IsDefaultChanged(object sender, EventArgs e)
		{
			ClearTemplateItems();
		}

        /// <summary>
        /// Enabled only when acquisition is not running and the layer is partly acquired with at
        /// least one tile queued but not yet acquired; e.g. 10 tiles with 4 acquired and 2 queued
        /// unacquired gives true, while the same layer with no queued tiles gives false.
        /// </summary>
        private bool CanMarkAsDoneCommandExecute()
        {
            if (LayerControlViewModel.AcquisitionJobDirector.State == JobState.RUNNING)
                return false;

            if (!TileLayer.HasAcquiredTiles || TileLayer.AllTilesAreAcquired)
                return false;

            foreach (var tile in TileLayer.Tiles)
            {
                if (tile.Queued && !tile.Acquired) return true;
            }

            return false;
        }

        /// <summary>
        /// Any dialog result other than OK aborts; the director receives the ITileLayer field, not
        /// the TileLayer property.
        /// </summary>
        private void MarkAsDone()
        {
            var message = UI.Properties.Resources.TileLayerViewModel_MarkAsDone_ConfirmMessage;
            var result = dialogService.ShowMessage(UI.Properties.Resources.TileLayerViewModel_MarkAsDone_Title, message,
                ButtonPreset.OkCancel, MessageDialog.DialogIcon.Warning);
            if (result != MessageDialog.Result.OK)
                return;

            LayerControlViewModel.AcquisitionJobDirector.MarkAsDone(tileLayer);
        }

		/// <summary>
		/// Resets of other layers are ignored; only this layer's preview tiles are cleared.
		/// </summary>
		private void ProjectWatcher_TileLayerReset(object sender, TileLayerResetEventArgs e)
		{
		    if(e.TileLayer == TileLayer)
		        RemovePreviewTileLayers(sender, e);
		}

		/// <summary>
		/// Shared by the reset, closing and project-changing events, so it ignores sender and
		/// arguments and always uses the current project's file system location.
		/// </summary>
		private void RemovePreviewTileLayers(object sender, EventArgs e)
		{
			TileLayer.PreviewTileLayer.Clear(LayerControlViewModel.ProjectManager.CurrentProject.FileSystemLocation);
		}

		/// <summary>
		/// Only task reports for this layer's Guid change CurrentlyProcessing.
		/// </summary>
		private void BackgroundTaskStatusChange(object sender, JobTasksStateChangedEventArgs args)
		{
			if (args.LayerGuid == TileLayer.Guid)
			{
				CurrentlyProcessing = args.TasksRunning;
			}
		}

        /// <summary>
        /// Any change to the template set invalidates the cached menu items, which are rebuilt
        /// lazily.
        /// </summary>
        private void TileLayerManager_TemplatesChanged(object sender, EventArgs e)
        {
            ClearTemplateItems();
        }

        private void TileLayerManager_TemplateRemoved(object sender, Rendario.EventArgs<TileSetTemplate> e)
        {
            ClearTemplateItems();
        }

        private void TileLayerManager_TemplateAdded(object sender, Rendario.EventArgs<TileSetTemplate> e)
        {
            ClearTemplateItems();
        }

		/// <summary>
		/// Chooses the icon from two tests: planes &gt; 1 selects a stack variant and more than one
		/// channel definition selects a multi variant, e.g. 3 planes with 1 channel gives
		/// TileLayerStackIcon and 1 plane with 2 channels gives TileLayerMultiIcon.
		/// </summary>
		private void SetDefaultLayerIcon()
		{
		    // A hard cast that shadows the ITileLayer field of the same name; it throws
		    // InvalidCastException if Layer is not a TileLayer.
		    var tileLayer = (TileLayer) Layer;

			if (tileLayer.Planes > 1)
			{
			    if (tileLayer.ChannelDefinitions.Count > 1)
					IconType = "TileLayerMultiStackIcon";
				else
					IconType = "TileLayerStackIcon";
			}
			else
			{
			    if(tileLayer.ChannelDefinitions.Count > 1)
					IconType = "TileLayerMultiIcon";
				else
					IconType = "TileLayerIcon";				
			}
		}

        /// <summary>
        /// Grid detection is offered only outside the offline viewer and only when the service
        /// reports itself active for the layer's plug-in; a null layer is checked with Guid.Empty.
        /// </summary>
        private void SetGridDetectionVisibility()
        {
            var layerGuid = TileLayer?.PluginGuid ?? Guid.Empty;
            IsGridBarProcessingVisible = !IsOfflineViewer && gridDetectionService.IsActive(layerGuid);
        }

		/// <summary>
		/// The else-if chain means exactly one branch runs per property name; names not listed are
		/// ignored.
		/// </summary>
		private void ProjectWatcher_TileLayerChanged(object sender, TileLayerChangedEventArgs e)
		{
			if (e.TileLayer == TileLayer)
			{
				if (e.PropertyChangedEventArgs.PropertyName == "HasAcquiredTiles")
				{
					UpdateProgress();
				}

				else if (e.PropertyChangedEventArgs.PropertyName == "Planes")
				{
					// NumPlanes is computed from the layer, so its binding is refreshed
					// explicitly.
					OnPropertyChanged("NumPlanes");
				    SetDefaultLayerIcon();
                    // SetDefaultLayerIcon runs first so the base SetLayerIcon sees the updated
                    // IconType.
                    SetLayerIcon();
				}
				else if (e.PropertyChangedEventArgs.PropertyName == "Channels")
				{
				    SetDefaultLayerIcon();
                    SetLayerIcon();
                }
				else if (e.PropertyChangedEventArgs.PropertyName == "ChannelDefinitions")
				{
				    SetDefaultLayerIcon();
                    SetLayerIcon();
                    // NumChannels reads ChannelDefinitions.Count, so it is refreshed whenever the
                    // definitions change.
                    OnPropertyChanged("NumChannels");
                }
                else if (e.PropertyChangedEventArgs.PropertyName == "HasDetectedGrid")
                {
					SetLayerIcon();
                    SetGridDetectionVisibility();
                }

				// Show the time frame list if acquired
				else if (e.PropertyChangedEventArgs.PropertyName.Equals("TimeFrames"))
				{
					IsTimeSeries = TileLayer.TimeFrames > 1;
				}

				// Show the progress bar while acquiring
				else if (e.PropertyChangedEventArgs.PropertyName.Equals("AcquisitionProgress"))
				{
					UpdateProgress();
				}

				else if (e.PropertyChangedEventArgs.PropertyName.Equals("RegistrationProgress"))
				{
					// UpdateProgress also recomputes RegistrationCompleted from the layer's
					// registration progress.
					UpdateProgress();
					SetDefaultLayerIcon();
				}
			}
		}

	    private void ProjectWatcher_TileChanged(object sender, TileChangedEventArgs e)
	    {
	        // Only registration detail changes on tiles belonging to this layer can change stitch
	        // readiness.
	        if (e.TileData.TileLayer == TileLayer && e.PropertyName == "RegistrationDetails")
	        {
                EvaluateStitchEnabled();
            }
	    }

        /// <summary>
        /// All three conditions must hold; the &amp;&amp; chain skips the license lookup in the
        /// offline viewer and the per-layer readiness check when unlicensed.
        /// </summary>
        private void EvaluateStitchEnabled()
        {
            StitchEnabled = !LayerControlViewModel.PerseusApplicationInfo.IsOfflineViewer 
                && LicenseService.GetLicense(LicenseOptionName.MultiLayerStitching).IsActivated
                && SelectedLayersReadyForStitching();
        }

        /// <summary>
        /// An empty selection gives false, and so does any selected layer that is not a TileLayer;
        /// e.g. two ready tile sets plus one other layer type gives false.
        /// </summary>
        private bool SelectedLayersReadyForStitching()
        {
            return selectionServiceHandler.SelectedLayers.Count > 0 &&
                   selectionServiceHandler.SelectedLayers.All(layer =>
                   {
                       var tileLayer = layer as TileLayer;
                       return tileLayer != null && stitchingService.IsReadyForStitching(tileLayer.CreateAdapter());
                   });
        }

		#region Command Permissions

		/// <summary>
		/// Recomputes every permission-driven flag; also called at the end of the constructor.
		/// </summary>
		public override void Refresh()
		{
			base.Refresh();

			// Queued asynchronously on the dispatcher, whereas the notifications further down use
			// the blocking Invoke.
			DispatcherService.BeginInvoke(new Action(() => { ResetTileSetCommand.RaiseCanExecuteChanged(); }));

			SquareUpEnabled = LayerControlViewModel.CanSquareUp(TileLayer);
			SquareUpVisible = LayerControlViewModel.IsStageRotationSupported();

			var canEditLayer = TileLayer.Permissions.HasFlag(LayerPermission.Edit);
			// A layer counts as offline when no manager owns it or its plug-in guid equals the
			// configured offline plugin guid.
			var isOfflineLayer = IsLayerAsOffline(TileLayer.PluginGuid);

			// Needs an online layer and an active manager that can serve the ITileLayer field.
			SaveTemplateEnabled = !isOfflineLayer && activeTileLayerManager != null && activeTileLayerManager.CanServe(tileLayer);
			CanFallbackAlignmentTo2Point = canEditLayer;
			// Copying needs the clone license, a single selection, an online layer, copy
			// permission, a connected microscope and an active manager that can serve this layer.
			CopyTileSetEnabled = LicenseService.GetLicense(LicenseOptionName.CloneFromMicroscopyTileSet).IsActivated && 
                                        !LayerControlViewModel.IsMultiSelect && 
                                        !isOfflineLayer &&
			(
				TileLayer.Permissions.HasFlag(LayerPermission.Copy)
				&& LayerControlViewModel.MicroscopeManager.IsConnected
				&& activeTileLayerManager != null
				&& activeTileLayerManager.CanServe(tileLayer)
			);
			ExportTileSetEnabled = !isOfflineLayer && !LayerControlViewModel.IsMultiSelect && TileLayer.Permissions.HasFlag(LayerPermission.Export);
			ShowGridLinesEnabled = !LayerControlViewModel.IsMultiSelect;

			// Deletion needs both the layer control's remove switch and the layer's own remove
			// permission.
			DeleteEnabled = LayerControlViewModel.RemoveEnabled && TileLayer.Permissions.HasFlag(LayerPermission.Remove);
			
			// These values are computed elsewhere, so their bindings are refreshed explicitly on
			// the UI thread.
			DispatcherService.Invoke(new Action(() =>
			{
				OnPropertyChanged("OpenZStackEnabled");
				OnPropertyChanged("TemplateItems");
				CreateMipLayerCommand.RaiseCanExecuteChanged();
			}));

			// Stitch readiness depends on the whole selection, so it is re-evaluated on every
			// refresh.
			EvaluateStitchEnabled();
		}

		#endregion

		#region Commands

		/// <summary>
		/// Single throws unless the dialog has exactly one default button, which is relabelled
		/// before showing. Only OK proceeds to a progress dialog without cancel, then the reset
		/// runs on a background worker.
		/// </summary>
		public void ResetTileSet()
		{
            var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog("Reset Acquisition",
                "Resetting acquisition will delete all acquired images.", ButtonPreset.OkCancel, MessageDialog.DialogIcon.Warning);
            var resetButton = dialog.Buttons.Single(button => button.IsDefault);
            resetButton.Text = "Reset acquisition";
		    dialog.ShowDialog();

			if (dialog.Result == MessageDialog.Result.OK)
			{
				resetWorkDialog = DialogFactoryService.CreateProgressDialog("Please wait", "Resetting tiles...");
				resetWorkDialog.IsCancelVisible = false;
				resetWorkDialog.ShowDialog();

                // The worker runs ResetTileLayer off the calling thread; its completion handler
                // closes resetWorkDialog.
                var worker = new BackgroundWorker();
                worker.DoWork += resetWorker_DoWork;
                worker.RunWorkerCompleted += resetWorker_RunWorkerCompleted;
                worker.RunWorkerAsync();
			}
		}

	    /// <summary>
	    /// Forwards to the static overload with this row's layer, processing director and dialog
	    /// services.
	    /// </summary>
	    public void DetectGridBar()
	    {
		    DetectGridBar(TileLayer, LayerControlViewModel.ProcessingJobDirector, dialogService, MapsServices.GetService<IDialogFactoryService>());
	    }

        /// <summary>
        /// Defaults to the layer's reference channel. With more than one channel the user picks
        /// one; cancelling returns without queueing, and OK uses the chosen channel's list index,
        /// e.g. picking the second of three channels gives 1. A single-channel layer is queued
        /// directly.
        /// </summary>
        public static void DetectGridBar(TileLayer tileLayer, IProcessingJobDirector jobDirector, IDialogService dialogService, IDialogFactoryService dialogFactoryService)
        {
	        var selectedChannelIndex = tileLayer.ReferenceChannelIndex;
			if (tileLayer.ChannelDefinitions.Count > 1)
			{
				var dialogViewModel = new MultiChannelDialogViewModel("Do you want to queue grid squares detection job ?",
					tileLayer.ChannelDefinitions.ToList(), selectedChannelIndex);
				var multiChannelDialog = dialogFactoryService.CreateCustomContentDialog("Grid Squares Detection - Define Parameters", dialogViewModel,
					MessageDialog.ButtonPreset.None, HorizontalAlignment.Right);
				multiChannelDialog.AddCustomButton("Queue job", multiChannelDialog.OkCommand, synchronousExecution:true, escapePressAction:false, isAccentedButton:true,
					tooltip:"Queue grid squares detection job", identificationSuffix:"MapsUIMapsUIIdentifiersDialogQueueJobButton");
				multiChannelDialog.AddCustomButton("Cancel", multiChannelDialog.CancelCommand, synchronousExecution: false, escapePressAction: true, isAccentedButton: true, tooltip: "Cancel detection",
					identificationSuffix: "MapsUIMapsUIIdentifiersDialogCancelButton");

				dialogService.ShowCustomDialog(multiChannelDialog);
				if (multiChannelDialog.Result == MessageDialog.Result.OK)
				{
					selectedChannelIndex = tileLayer.ChannelDefinitions.IndexOf(dialogViewModel.SelectedChannel);
				}
				else
				{
					return;
				}
			}

		    jobDirector.QueueJob(new GridDetectionJob(tileLayer, selectedChannelIndex));
	    }

	    /// <summary>
	    /// Re-checks CanDoDeepFocus because the method is public and may be called outside the
	    /// command.
	    /// </summary>
	    public void DeepFocus()
		{
			if (CanDoDeepFocus())
			{
				LayerControlViewModel.ProcessingJobDirector.QueueJob(new DeepFocusJob(TileLayer));

				// A separate DeepFocusJob is queued on the acquisition director as well as the
				// processing director.
				IJobDirector acquisitionJobDirector = LayerControlViewModel.AcquisitionJobDirector;
				// Captured before queueing so Start is called only when the director had been idle
				// with no jobs before this job was added.
				bool hadNoJobs = acquisitionJobDirector.IdleWithNoJobs;
				acquisitionJobDirector.QueueJob(new DeepFocusJob(TileLayer));
				if (hadNoJobs)
					acquisitionJobDirector.Start();
			}
		}

        /// <summary>
        /// Errors are logged and swallowed, so the completion handler still runs and closes the
        /// progress dialog.
        /// </summary>
        private void resetWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                LayerControlViewModel.ResetTileLayer(TileLayer);
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown while resetting tile set " + TileLayer.DisplayName, ex);
            }
        }

        /// <summary>
        /// Runs after DoWork finishes, success or not; closes the dialog and disposes the worker
        /// that raised the event.
        /// </summary>
        private void resetWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            resetWorkDialog.Close();
            (sender as BackgroundWorker)?.Dispose();
        }

		/// <summary>
		/// The copy happens before the waiting dialog appears; the dialog is disposed at the end of
		/// the using block, once the new layer has been selected.
		/// </summary>
		public void CopyTileSet()
		{
			TileLayer tileLayer = LayerControlViewModel.CopyTileSet(TileLayer, null);
			using (dialogService.ShowWaitingDialog("Please wait", "Copying tiles..."))
			{
				selectionServiceHandler.Select(tileLayer, false);
			}
		}

		public void ExportTileSet()
		{
			LayerControlViewModel.ExportTileSet(TileLayer);
		}

		public void SquareUpTileSet()
			{
				LayerControlViewModel.SquareUp(TileLayer);
			}

		/// <summary>
		/// Removes every selected layer through the layer control, not only this one.
		/// </summary>
		public void Delete()
		{
			LayerControlViewModel.RemoveSelectedLayers();
		}

		/// <summary>
		/// Emptying the history makes CanClearAlignment false until new transforms are recorded.
		/// </summary>
		private void ClearAlignment()
		{
			TileLayer.TransformHistory.Clear();
		}

		private void FallbackAlignmentTo2Point()
		{
			Alignment.FallbackTileLayerAlignmentTo2Point(TileLayer);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Read from configuration on every access; a missing setting converts to false, while text
		/// other than true or false in any case throws FormatException.
		/// </summary>
		public bool IsDeepFocusEnabled
		{
			get
			{
				var isEnable = ConfigurationManager.AppSettings["DeepFocusEnabled"];
				return Convert.ToBoolean(isEnable);
			}
		}

		public bool IsTimeSeries
		{
			get { return isTimeSeries; }
			set
			{
				if (isTimeSeries != value)
				{
					isTimeSeries = value;
					OnPropertyChanged("IsTimeSeries");
				}
			}
		}

		public bool AcquisitionProgressVisible
		{
			get { return acquisitionProgressVisible; }
			private set
			{
				if (acquisitionProgressVisible != value)
				{
					acquisitionProgressVisible = value;
					OnPropertyChanged("AcquisitionProgressVisible");
				}
			}
		}

		/// <summary>
		/// Changes smaller than 0.0001 are not stored and raise no notification.
		/// </summary>
		public double AcquisitionProgress
		{
			get { return acquisitionProgress; }
			private set
			{
				if (!Common.Types.Decimal.DoubleEqualsWithDelta(value, acquisitionProgress, 0.0001))
				{
					acquisitionProgress = value;
					OnPropertyChanged("AcquisitionProgress");
				}
			}
		}

		/// <summary>
		/// Raises a notification on every assignment, even when the value is unchanged.
		/// </summary>
		public bool CurrentlyProcessing
		{
			get { return currentlyProcessing; }
			set
			{
				currentlyProcessing = value;
				OnPropertyChanged("CurrentlyProcessing");
			}
		}

        /// <summary>
        /// Derived from two flags; both of their setters raise the notification for this property.
        /// </summary>
        public bool CompletedVisible
        {
            get { return AcquisitionCompleted && RegistrationCompleted; }
        }

	    public bool AcquisitionCompleted
	    {
	        get { return acquisitionCompleted; }
	        set
	        {
	            if (acquisitionCompleted != value)
	            {
	                acquisitionCompleted = value;
	                OnPropertyChanged("AcquisitionCompleted");
                        OnPropertyChanged("CompletedVisible");
	            }
	        }
	    }

        public bool RegistrationCompleted
        {
            get { return registrationCompleted; }
            set
            {
                if (registrationCompleted != value)
                {
                    registrationCompleted = value;
                    OnPropertyChanged("RegistrationCompleted");
                    OnPropertyChanged("CompletedVisible");
                }
            }
        }

		public string IconType
		{
			get { return iconType; }
			set
			{
				if (iconType != value)
				{
					iconType = value;
					OnPropertyChanged("IconType");
				}
			}
		}

		/// <summary>
		/// Reads both progress values from the layer; e.g. acquisition 0.5 shows the bar and clears
		/// AcquisitionCompleted, while 1.0 hides it and sets the flag. Registration completion is
		/// judged independently.
		/// </summary>
		private void UpdateProgress()
		{
			AcquisitionProgress = TileLayer.AcquisitionProgress;
			AcquisitionProgressVisible = !Common.Types.Decimal.DoubleEqualsWithDelta(CompletedValue, AcquisitionProgress, 0.0001);
			AcquisitionCompleted = Common.Types.Decimal.DoubleEqualsWithDelta(CompletedValue, AcquisitionProgress, 0.0001);
            RegistrationCompleted = Common.Types.Decimal.DoubleEqualsWithDelta(CompletedValue, TileLayer.RegistrationProgress, 0.0001);
        }

		/// <summary>
		/// Delegates to the Z-stack browser's command, which is why Refresh raises this property's
		/// change notification by hand.
		/// </summary>
		public bool OpenZStackEnabled
		{
			get
			{
				return zStackBrowserViewModel.OpenCommand.CanExecute(null);
			}
		}

		public IMapsCommand OpenZStackBrowserCommand
		{
			get { return zStackBrowserViewModel.OpenCommand; }
		}

		public IMapsCommand ClearAlignmentCommand { get; }

		/// <summary>
		/// Needs the alignment section enabled, edit permission and at least one recorded
		/// transform.
		/// </summary>
		private bool CanClearAlignment
		{
			get
			{
				return LayerControlViewModel.AlignmentSectionEnabled &&
				TileLayer.Permissions.HasFlag(LayerPermission.Edit) &&
				TileLayer.TransformHistory.Count > 0;
			}
		}

		public IMapsCommand FallbackAlignmentTo2PointCommand { get; }

		public bool CanFallbackAlignmentTo2Point
		{
			get { return canFallbackAlignmentTo2Point; }
			set
			{
				if (canFallbackAlignmentTo2Point != value)
				{
					canFallbackAlignmentTo2Point = value;
					OnPropertyChanged("CanFallbackAlignmentTo2Point");
				}
			}
		}

		public bool DeleteEnabled
		{
			get { return deleteEnabled; }
			set
			{
				if (deleteEnabled != value)
				{
					deleteEnabled = value;
					OnPropertyChanged("DeleteEnabled");
				}
			}
		}

        /// <summary>
        /// With no manager for this layer the answer is never null: true for the default alignment
        /// type, false for every other.
        /// </summary>
        public override bool? CanAlign(AlignmentType alignmentType)
        {
            if (tileLayerManager != null)
                return tileLayerManager.CanAlign(alignmentType, tileLayer);

            return alignmentType == AlignmentType.Default; 
        }

		public bool ShowGridLinesEnabled
		{
			get { return showGridLinesEnabled; }
			private set
			{
				if (showGridLinesEnabled != value)
				{
					showGridLinesEnabled = value;
					OnPropertyChanged("ShowGridLinesEnabled");
				}
			}
		}

		/// <summary>
		/// Writes through to the layer, so the value lives on the TileLayer rather than in this
		/// view model.
		/// </summary>
		public bool ShowGridLines
		{
			get { return TileLayer.ShowGridLines; }
			set
			{
				if (TileLayer.ShowGridLines != value)
				{
					TileLayer.ShowGridLines = value;
					OnPropertyChanged("ShowGridLines");
				}
			}
		}

        public bool StitchEnabled
        {
            get { return stitchEnabled; }
            set
            {
                if (stitchEnabled != value)
                {
                    stitchEnabled = value;
                    OnPropertyChanged("StitchEnabled");
                }
            }
        }

        public bool StitchIsVisible
        {
            get { return stitchIsVisible; }
            set
            {
                if (stitchIsVisible != value)
                {
                    stitchIsVisible = value;
                    OnPropertyChanged("StitchIsVisible");
                }
            }
        }

		public bool CopyTileSetEnabled
		{
			get { return copyTileSetEnabled; }
			private set
			{
				if (copyTileSetEnabled != value)
				{
					copyTileSetEnabled = value;
					OnPropertyChanged("CopyTileSetEnabled");
				}
			}
		}

		public bool SaveTemplateEnabled
		{
			get { return saveTemplateEnabled; }
			private set
			{
				if (saveTemplateEnabled != value)
				{
					saveTemplateEnabled = value;
					OnPropertyChanged("SaveTemplateEnabled");
				}
			}
		}

		public bool ExportTileSetEnabled
		{
			get { return exportTileSetEnabled; }
			private set
			{
				if (exportTileSetEnabled != value)
				{
					exportTileSetEnabled = value;
					OnPropertyChanged("ExportTileSetEnabled");
				}
			}
		}

		public bool SquareUpEnabled
		{
			get { return squareUpEnabled; }
			set
			{
				if (squareUpEnabled != value)
				{
					squareUpEnabled = value;
					OnPropertyChanged("SquareUpEnabled");
				}
			}
		}

		public bool SquareUpVisible
		{
			get { return squareUpVisible; }
			set
			{
				if (squareUpVisible != value)
				{
					squareUpVisible = value;
					OnPropertyChanged("SquareUpVisible");
				}
			}
		}

	    /// <summary>
	    /// Assigned only by SetGridDetectionVisibility.
	    /// </summary>
	    public bool IsGridBarProcessingVisible { get; private set; }

		public IMapsCommand DeleteCommand { get; }

		public IMapsCommand CopyTileSetCommand { get; }

		public IMapsCommand ExportTileSetCommand { get; }

		public IMapsCommand ResetTileSetCommand { get; }

        public IMapsCommand MarkAsDoneCommand { get; }

        /// <summary>
        /// Reset needs the clone license, a non-generated layer with at least one acquired tile, a
        /// single selection, no remove lock on this layer and no job blocking the reset; the lock
        /// service is fetched on each evaluation.
        /// </summary>
        private bool CanResetTileSetCommandExecute()
		{
		    var lockService = MapsServices.GetService<ILayerLockService>();
			return LicenseService.GetLicense(LicenseOptionName.CloneFromMicroscopyTileSet).IsActivated &&
			       !TileLayer.IsGeneratedLayer &&
			       TileLayer.CountAcquiredTiles() > 0 &&
			       !LayerControlViewModel.IsMultiSelect &&
			       !lockService[TileLayer.Guid].IsLockedFor(LayerPermission.Remove) &&
			       !LayerControlViewModel.IsLayerResetBlockedByAnyJob(this);
		}

		/// <summary>
		/// Grid detection needs acquired tiles and is never offered in the offline viewer.
		/// </summary>
		private bool CanDetectGridBarExecute()
		{
			return TileLayer.HasAcquiredTiles && !IsOfflineViewer;
		}

		/// <summary>
		/// Deep focus additionally needs more than one plane and the DeepFocusEnabled setting.
		/// </summary>
		private bool CanDoDeepFocus()
		{
			return TileLayer.HasAcquiredTiles &&
				   !IsOfflineViewer &&
				   TileLayer.Planes > 1 &&
				   IsDeepFocusEnabled;
		}

		public IMapsCommand SquareUpTileSetCommand { get; }
		
		/// <summary>
		/// Borrowed from the MIP view model; Refresh raises its CanExecuteChanged.
		/// </summary>
		public IMapsCommand CreateMipLayerCommand
		{
			get { return LayerControlViewModel.ViewerControlViewModel.Root.MipViewModel.CreateMipLayerCommand; }
		}

		public IMapsCommand RegistrationCommand { get; }

        public IMapsCommand StitchCommand { get; }

		public IMapsCommand DetectGridBarCommand { get; }

		public IMapsCommand DeepFocusCommand { get; }

		/// <summary>
		/// A single selection opens manual stitching for this layer. A multi-selection lists every
		/// selected layer, asks once, and on OK queues one stitch job per layer with default
		/// options.
		/// </summary>
		private void Stitch()
		{
		    if (!LayerControlViewModel.IsMultiSelect)
		    {
				stitchingService.InitiateManualStitching(TileLayer.CreateAdapter());
			}
			else
			{
				var stringBuilder = new StringBuilder();

				// Adapters are created while listing names, so the queued layers match exactly
				// what the dialog showed.
				var selectedTileLayers = new List<ITileLayer>();
				stringBuilder.Append("The following tile sets will be stitched using the default stitching options:              ");
				// The menu item is enabled by StitchEnabled only while every selected layer is a
				// TileLayer, so the cast holds.
				foreach (TileLayer layer in selectionServiceHandler.SelectedLayers)
				{
					stringBuilder.Append("\r\n - " + layer.DisplayName);
					selectedTileLayers.Add(layer.CreateAdapter());
				}
				stringBuilder.Append("\r\nDo you want to proceed?");

			    var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog("Stitch Tile Sets", stringBuilder.ToString(),
			        ButtonPreset.OkCancel, MessageDialog.DialogIcon.Question);
                // Each Single call throws unless exactly one matching button exists in the preset.
                var stitchAllButton = dialog.Buttons.Single(button => button.IsDefault);
                stitchAllButton.Text = "Stitch All";
			    var cancelButton = dialog.Buttons.Single(button => button.IsCancel);
			    cancelButton.Text = "Cancel";
                dialog.ShowDialog();

				if (dialog.Result == MessageDialog.Result.OK)
				{
					foreach (ITileLayer layer in selectedTileLayers)
					{
						stitchingService.QueueStitchJob(layer);
					}
				}
			}
		}

		public int NumPlanes
		{
			get { return TileLayer.Planes; }
		}

		public int NumChannels
		{
			get { return TileLayer.ChannelDefinitions.Count; }
		}

		/// <summary>
		/// Resets each item, then nulls the cache so the TemplateItems getter rebuilds it; a
		/// notification is raised only when a cache existed.
		/// </summary>
		public void ClearTemplateItems()
		{
			if (templateItems != null)
			{
				foreach (TemplateMenuItem item in templateItems)
				{
					item.Reset();
				}

				templateItems.Clear();
				templateItems = null;

				OnPropertyChanged("TemplateItems");
			}
		}

		/// <summary>
		/// Built lazily and cached until ClearTemplateItems runs; factory templates from the
		/// service are skipped, so the null-template item is the only factory entry.
		/// </summary>
		public IList<TemplateMenuItem> TemplateItems
		{
			get
			{
				if (templateItems == null)
				{
					// Ensure factory template is first
					templateItems = new List<TemplateMenuItem>
					{
						new TemplateMenuItem(TileLayer, null)
					};

					// Add any other ui templates
					foreach (TileSetTemplate template in tileLayerService.GetTemplatesForLayer(TileLayer))
					{
						if (!template.IsFactory)
							templateItems.Add(new TemplateMenuItem(TileLayer, template));
					}
				}

				return templateItems;
			}
		}

		public IMapsCommand SaveAndSetAsDefaultTemplateCommand { get; }

		/// <summary>
		/// Makes the new template the only default within its mode: every existing template with
		/// the same Mode loses IsDefault before the new one gains it; templates of other modes keep
		/// theirs.
		/// </summary>
		private void SaveAndSetAsDefaultTemplate()
		{
			TileSetTemplate newTemplate = tileLayerService.CreateTemplateFromTileLayer(TileLayer);

			foreach (TileSetTemplate item in tileLayerService.Templates.Where(x => x.Mode == newTemplate.Mode))
			{
				item.IsDefault = false;
			}

			newTemplate.IsDefault = true;

			OnCreateTemplate(newTemplate);
		}

		public IMapsCommand RequestTasksControlCommand { get; }

		#endregion

        #region Helpers

        /// <summary>
        /// tileLayerManager is resolved once in the constructor, so only the guid argument can
        /// change this answer afterwards.
        /// </summary>
        private bool IsLayerAsOffline(Guid layerGuid)
        {
            return tileLayerManager == null || layerGuid == offlineGuid;
        }

        #endregion
    }
}
