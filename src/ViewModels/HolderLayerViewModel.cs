/*
 * Backs a holder panel: it follows one current holder layer, builds a numbered view model for each
 * sample area of that holder, and offers commands that save or clear the holder's local offset and
 * clear its local calibration, each after a confirmation dialog. It also keeps a list of tile-set
 * templates that match the connected microscope's plugin and current mode. That list is rebuilt
 * when templates are added or removed, when the project, mode or holder changes. Nothing
 * holder-related is filled in until SetHolder is called, and that call is marshalled through the
 * dispatcher. Command enablement depends on the main window's HolderAlignmentInProgress flag and
 * on the holder's offset and calibration state. Subscriptions made in the constructor and in
 * SetHolder are removed in OnDispose.
 */
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Maps.UI.ViewModels
{
    public class HolderLayerViewModel : ViewModelBase
    {
        /// <summary>
        /// Resolved once, when the instance is built; HolderControlsVisible asks it for the license
        /// again on every read.
        /// </summary>
        readonly ILicenseService licenseService = MapsServices.GetService<ILicenseService>();
        private readonly IProjectWatcher projectWatcher;
        private IMicroscopeManager currentMicroscopeManager;
        private ITileLayerManager currentTileLayerManager;
        private HolderLayer holderLayer;
        private readonly MainWindowViewModel mainWindowViewModel;
        private TileSetTemplate selectedTemplate;
        private List<SampleAreaViewModel> sampleAreas;
        private HolderDefinitionViewModel holderDefinitionViewModel;

        public IPerseusApplication Application { get; private set; }
        /// <summary>
        /// Looked up on each access, and null when no configuration service is registered.
        /// </summary>
        IViewerSettings viewerSettings => MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IConfigurationService>()?.GetSettings<IViewerSettings>();
        ITileLayerService tileLayerService => MapsServices.GetService<ITileLayerService>();
        IDispatcherService dispatcherService => MapsServices.GetService<IDispatcherService>();

        /// <summary>
        /// Lazily takes the first microscope manager that reports IsConnected and subscribes to its
        /// mode changes; once found it is cached and kept, while a null result leaves the field
        /// empty so the next access searches again.
        /// </summary>
        protected IMicroscopeManager CurrentMicroscopeManager
        {
            get
            {
                if (currentMicroscopeManager == null)
                {
                    currentMicroscopeManager = MapsServices.GetServices<IMicroscopeManager>().FirstOrDefault(mm => mm.IsConnected);
                    if (currentMicroscopeManager != null)
                        currentMicroscopeManager.CurrentModeChanged += CurrentMicroscopeManager_CurrentModeChanged;
                }

                return currentMicroscopeManager;
            }
        }

        /// <summary>
        /// Finds the tile layer manager whose PluginGuid matches the current microscope manager's
        /// and caches it once found; before that, each access searches again.
        /// </summary>
        protected ITileLayerManager CurrentTileLayerManager
        {
            get
            {
                if (currentTileLayerManager == null)
                {
                    currentTileLayerManager = MapsServices.GetServices<ITileLayerManager>().FirstOrDefault(tlm => tlm.PluginGuid == CurrentMicroscopeManager?.PluginGuid);
                }

                return currentTileLayerManager;
            }
        }

        public TileSetTemplate SelectedTemplate
        {
            get => selectedTemplate;
            // Raises the change notification on every assignment, even when the value is
            // unchanged.
            set
            {
                selectedTemplate = value;
                OnPropertyChanged(nameof(SelectedTemplate));
            }
        }

        public ObservableCollection<TileSetTemplate> Templates { get; } = new ObservableCollection<TileSetTemplate>();

        public HolderLayerViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            // SaveLocalOffsetCommand has no can-execute predicate, unlike the two clear commands,
            // whose predicates are re-queried by UpdateState.
            SaveLocalOffsetCommand = new MapsCommand(_ => SaveHolderOffset(), nameof(SaveLocalOffsetCommand));
            ClearLocalOffsetCommand = new MapsCommand(_ => ClearHolderOffset(), CanClearLocalOffsetCommandExecute, nameof(ClearLocalOffsetCommand));
            ClearLocalCalibrationCommand = new MapsCommand(_ => ClearHolderCalibration(), CanClearLocalCalibrationCommandExecute, nameof(ClearLocalCalibrationCommand));
            FiducialListCommand = new MapsCommand(_ => ShowFiducialList(), nameof(FiducialListCommand));
            SampleAreaClickedCommand = new MapsCommand(param => CenterOnSample(param as SampleAreaViewModel), nameof(SampleAreaClickedCommand));

            Application = application;
            holderLayer = null;
            holderDefinitionViewModel = null;

            this.mainWindowViewModel = mainWindowViewModel;
            mainWindowViewModel.PropertyChanged += mainWindowViewModel_PropertyChanged;

            this.projectWatcher = application.ProjectWatcher;
            projectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;

            tileLayerService.TemplateAdded += TileLayerService_TemplateAdded;
            tileLayerService.TemplateRemoved += TileLayerService_TemplateRemoved;
        }

        /// <summary>
        /// Undoes every subscription made in the constructor, in SetHolderInternal and in
        /// CurrentMicroscopeManager, and disposes the sample area view models, so that long-lived
        /// services do not keep this instance alive.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (currentMicroscopeManager != null)
                    currentMicroscopeManager.CurrentModeChanged -= CurrentMicroscopeManager_CurrentModeChanged;

                if (holderLayer != null)
                {
                    holderLayer.CalibratedChanged -= holder_CalibratedChanged;

                    foreach (var sa in SampleAreas)
                    {
                        sa.CenterView -= CenterOnSample;
                        sa.Dispose();
                    }
                    SampleAreas.Clear();

                }
                projectWatcher.ProjectChanged -= ProjectWatcher_ProjectChanged;
                tileLayerService.TemplateAdded -= TileLayerService_TemplateAdded;
                tileLayerService.TemplateRemoved -= TileLayerService_TemplateRemoved;
                mainWindowViewModel.PropertyChanged -= mainWindowViewModel_PropertyChanged;
            }

            base.OnDispose(disposing);
        }

        private void CurrentMicroscopeManager_CurrentModeChanged(object sender, EventArgs e)
        {
            InitializeTemplateSelection();
        }

        private void TileLayerService_TemplateRemoved(object sender, Rendario.EventArgs<TileSetTemplate> e)
        {
            SynchronizeTemplates();
        }

        private void TileLayerService_TemplateAdded(object sender, Rendario.EventArgs<TileSetTemplate> e)
        {
            SynchronizeTemplates();
        }

        private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            InitializeTemplateSelection();
        }

        /// <summary>
        /// Clearing the selection first means SynchronizeTemplates finds no previous guid, so the
        /// choice falls to the holder's default template and then to the first template flagged
        /// IsDefault.
        /// </summary>
        private void InitializeTemplateSelection()
        {
            SelectedTemplate = null;
            SynchronizeTemplates();
        }

        private void SynchronizeTemplates()
        {
            //store a guid, not the actual template instance (which may be singleton based)
            var previousSelectionId = SelectedTemplate?.Guid;
            // The list is emptied and the selection dropped up front, so if no manager is
            // available or the service has no templates, the result is an empty list with nothing
            // selected.
            Templates.Clear();
            SelectedTemplate = null;
            if (CurrentTileLayerManager != null && tileLayerService.Templates.Count > 0 && CurrentMicroscopeManager != null)
            {
                // Keeps only templates whose tile layer belongs to the current tile layer
                // manager's plugin and whose mode equals the microscope's current mode; ToList
                // takes a snapshot of the query before Templates is changed.
                foreach (var template in tileLayerService.Templates.Where(t => t.TileLayer.PluginGuid == CurrentTileLayerManager.PluginGuid && t.Mode == CurrentMicroscopeManager.CurrentMode).ToList())
                {
                    Templates.Add(template);
                }

                // Example: template A is selected and template B is added, so the list is rebuilt
                // from scratch; A is still present and matches the stored guid, so A is selected
                // again and the holder default is not consulted.
                var previousTemplate = Templates.FirstOrDefault(t => t.Guid == previousSelectionId);

                //check whether we can match the same guid as previous selection (if any)
                if (previousTemplate != null)
                {
                    SelectedTemplate = previousTemplate;
                    return;
                }

                //otherwise, try to match the default template id of the specific holder
                if (holderLayer != null)
                {
                    // Guid.Empty from the service is taken to mean the holder has no default
                    // template.
                    var holderDefaultTemplateId = tileLayerService.GetDefaultTemplateIdForHolder(holderLayer.HolderDefinition.Guid);
                    if (holderDefaultTemplateId != Guid.Empty)
                    {
                        var defaultTemplate = Templates.FirstOrDefault(t => t.Guid == holderDefaultTemplateId);
                        if (defaultTemplate != null)
                        {
                            SelectedTemplate = defaultTemplate;
                            return;
                        }
                    }
                }

                // The last fallback; it leaves the selection null when no remaining template has
                // IsDefault set.
                SelectedTemplate = Templates.FirstOrDefault(t => t.IsDefault);
            }
        }

        /// <summary>
        /// Only HolderAlignmentInProgress matters here, because both clear commands are disabled
        /// while an alignment runs; the refresh is passed through Asynchronize.
        /// </summary>
        private void mainWindowViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.HolderAlignmentInProgress))
                Asynchronize(UpdateState);
        }

        /// <summary>
        /// Makes bound controls re-query CanClearLocalCalibrationCommandExecute and
        /// CanClearLocalOffsetCommandExecute.
        /// </summary>
        private void UpdateState()
        {
            ClearLocalCalibrationCommand.RaiseCanExecuteChanged();
            ClearLocalOffsetCommand.RaiseCanExecuteChanged();
        }

        public void SetHolder(HolderLayer holder)
        {
            // All holder changes go through Invoke on the dispatcher service, so the observable
            // state is changed there and not on the caller's thread.
            dispatcherService.Invoke(new Action(() => SetHolderInternal(holder)));
        }

        private void SetHolderInternal(HolderLayer holder)
        {
            // The old holder is detached before the field is replaced: its calibration handler is
            // removed, each sample area's CenterView handler is removed and the view model
            // disposed.
            if (holderLayer != null)
            {
                holderLayer.CalibratedChanged -= holder_CalibratedChanged;

                foreach (var sa in SampleAreas)
                {
                    sa.CenterView -= CenterOnSample;
                    sa.Dispose();
                }
                SampleAreas.Clear();
            }

            holderLayer = holder;

            if (holderLayer != null)
            {
                holderDefinitionViewModel = new HolderDefinitionViewModel(holderLayer.HolderDefinition);

                // Sample areas are numbered from 1 in the order of the definition, so a holder
                // with three areas gives them the numbers 1, 2 and 3.
                var areaNumber = 1;
                var newSampleAreaViewModels = new List<SampleAreaViewModel>();

                foreach (var sampleArea in holderLayer.HolderDefinition.SampleAreaDefinitons)
                {
                    SampleAreaViewModel sampleAreaVM = new SampleAreaViewModel(Application, mainWindowViewModel, holderLayer, sampleArea, areaNumber++, this);
                    sampleAreaVM.CenterView += CenterOnSample;
                    newSampleAreaViewModels.Add(sampleAreaVM);
                }

                // Assigning a new list instance makes the SampleAreas setter see a different
                // reference and raise its change notification.
                SampleAreas = newSampleAreaViewModels;
                holder.CalibratedChanged += holder_CalibratedChanged;

                // Runs after holderLayer is set, so the new holder's default template can be
                // chosen.
                InitializeTemplateSelection();
            }
            else
                holderDefinitionViewModel = null;

            // These properties all derive from holderLayer, so each one is announced after the
            // switch, and then command enablement is refreshed.
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(HolderDefinitionViewModel));
            OnPropertyChanged(nameof(SampleAreasVisible));
            OnPropertyChanged(nameof(HolderDefinition));
            OnPropertyChanged(nameof(AreaAvailable));
            UpdateState();
        }

        /// <summary>
        /// Calibration changes affect CanClearLocalCalibrationCommandExecute, so the command states
        /// are refreshed through Asynchronize.
        /// </summary>
        private void holder_CalibratedChanged(object sender, EventArgs e)
        {
            Asynchronize(UpdateState);
        }

        public string DisplayName =>
            holderLayer != null ? holderLayer.DisplayName : string.Empty;

        public string LayerHeader => "Holder";

        public List<SampleAreaViewModel> SampleAreas
        {
            get
            {
                return sampleAreas;
            }
            set
            {
                if (sampleAreas != value)
                {
                    sampleAreas = value;
                    OnPropertyChanged(nameof(SampleAreas));
                }
            }
        }

        public bool SampleAreasVisible
        {
            get
            {
                // False both before any holder is set, when the list is null, and for a holder
                // with no sample areas.
                return SampleAreas != null && SampleAreas.Count > 0;
            }
        }

        public string State
        {
            get
            {
                // "N/A" without a holder; otherwise "Initialized" or "Placed", depending on the
                // holder's Initialized flag.
                if (holderLayer != null)
                {
                    if (holderLayer.Initialized)
                        return "Initialized";
                    else
                        return "Placed";
                }
                else
                    return "N/A";
            }
        }

        /// <summary>
        /// True only when a holder is set and its definition has VectorGraphicsEnhanced data.
        /// </summary>
        public bool AreaAvailable =>
            HolderDefinition?.VectorGraphicsEnhanced != null;

        /// <summary>
        /// Reads and writes the shared viewer settings directly and raises no change notification
        /// of its own.
        /// </summary>
        public double AreaOpacity
        {
            get
            {
                return viewerSettings.HolderAreasOpacity;
            }
            set
            {
                viewerSettings.HolderAreasOpacity = value;
            }
        }

        public HolderDefinition HolderDefinition =>
            holderLayer?.HolderDefinition;

        public HolderDefinitionViewModel HolderDefinitionViewModel =>
            holderDefinitionViewModel;

        /// <summary>
        /// Evaluated on each read from the HolderManager license option's IsActivated flag.
        /// </summary>
        public bool HolderControlsVisible =>
            licenseService.GetLicense(LicenseOptionName.HolderManager).IsActivated;

        /// <summary>
        /// Command for Saving holder offset
        /// </summary>
        public IMapsCommand SaveLocalOffsetCommand { get; }

        /// <summary>
        /// Command for clearing holder offset
        /// </summary>
        public IMapsCommand ClearLocalOffsetCommand { get; }

        private bool CanClearLocalOffsetCommandExecute()
        {
            // Enabled only when no alignment is in progress, a holder is set and that holder
            // reports a saved local offset.
            return !mainWindowViewModel.HolderAlignmentInProgress && holderLayer != null && holderLayer.LocalOffsetAvailable;
        }

        /// <summary>
        /// Command for clearing holder calibration
        /// </summary>
        public IMapsCommand ClearLocalCalibrationCommand { get; }

        private bool CanClearLocalCalibrationCommandExecute()
        {
            // Same as the offset check, except that it requires the holder to be Calibrated.
            return !mainWindowViewModel.HolderAlignmentInProgress && holderLayer != null && holderLayer.Calibrated;
        }

        /// <summary>
        /// Command for opening Fiducial List
        /// </summary>
        public IMapsCommand FiducialListCommand { get; }

        /// <summary>
        /// Command for centering on the sample area when the user clicks the sample area item
        /// </summary>
        public IMapsCommand SampleAreaClickedCommand { get; }
        /// <summary>
        /// Used both by SampleAreaClickedCommand and as the handler for each sample area's
        /// CenterView event. A null argument or a missing model does nothing, and any exception is
        /// logged and not rethrown.
        /// </summary>
        private void CenterOnSample(SampleAreaViewModel sampleArea)
        {
            try
            {
                var sampleAreaModel = sampleArea?.SampleArea;
                if (sampleAreaModel != null)
                {
                    //use the sample area bounding box for the center
                    FovRectangle fovToCenterOn = FovRectangleFactory.FromTopLeft(sampleAreaModel.Location, sampleAreaModel.Shape.ToSizeLength());

                    // The viewer is given the sample area's bounding box and also the holder
                    // outline.
                    mainWindowViewModel.ViewerControlViewModel.CenterOn(fovToCenterOn, holderLayer.HolderOutline);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error trying to center on a holder sample area", ex);
            }
        }

        private void ShowFiducialList()
        {
            // Delegates to OnRequestFiducialList and does nothing else.
            OnRequestFiducialList();
        }

        private void ClearHolderCalibration()
        {
            // The holder name is read from holderLayer here without a null check, while the later
            // delete call uses a null-conditional.
            var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog("Reset acquisition parameters?", $"You are about to reset acquisition parameters for '{holderLayer.HolderDefinition.Name}' holder. This will affect all future alignments on this machine with this holder.", ButtonPreset.OKCancel, DialogIcon.Warning);
            // Single expects the OK/Cancel preset to have exactly one default button and one
            // cancel button; LINQ throws if there are none or several.
            dialog.Buttons.Single(button => button.IsDefault).Text = "Reset";
            dialog.Buttons.Single(button => button.IsCancel).Text = "Cancel";
            dialog.ShowDialog();

            // Only an Ok result deletes the calibration; cancelling or closing the dialog leaves
            // it in place.
            if (dialog.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
            {
                holderLayer?.DeleteLocalCalibration();
            }

            // Runs whether or not the user confirmed, so the clear buttons always reflect the
            // holder's current state.
            UpdateState();
        }

        private void SaveHolderOffset()
        {
            // The same confirm-then-act pattern as ClearHolderCalibration, with the default button
            // relabelled "Save".
            var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog("Save holder alignment?", $"You are about to save holder alignment for '{holderLayer.HolderDefinition.Name}' holder. This will affect all future usage of this holder on this machine.", ButtonPreset.OKCancel, DialogIcon.Warning);
            dialog.Buttons.Single(button => button.IsDefault).Text = "Save";
            dialog.Buttons.Single(button => button.IsCancel).Text = "Cancel";
            dialog.ShowDialog();

            if (dialog.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
            {
                // After the offset is saved, UpdateState lets the clear-offset command become
                // enabled once LocalOffsetAvailable reports true.
                holderLayer?.SaveLocalOffset();
            }

            UpdateState();
        }

        private void ClearHolderOffset()
        {
            // The same confirm-then-act pattern again, with the default button relabelled "Clear".
            var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog("Clear holder alignment?", $"You are about to clear holder alignment for '{holderLayer.HolderDefinition.Name}' holder. This will affect all future usage of this holder on this machine.", ButtonPreset.OKCancel, DialogIcon.Warning);
            dialog.Buttons.Single(button => button.IsDefault).Text = "Clear";
            dialog.Buttons.Single(button => button.IsCancel).Text = "Cancel";
            dialog.ShowDialog();

            if (dialog.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
            {
                // Once the offset is deleted, the following UpdateState disables the clear-offset
                // command when LocalOffsetAvailable turns false.
                holderLayer?.DeleteLocalOffset();
            }

            UpdateState();
        }
    }
}
