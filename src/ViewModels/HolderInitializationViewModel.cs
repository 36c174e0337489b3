/*
 * Runs the holder initialization workflow. It binds one holder layer and wraps each of its
 * fiducials in a view model. Target images are copied from chosen image layers into the project
 * folder, and fiducial locations are searched for on a background task. After the user confirms,
 * the located positions are saved and the holder is marked aligned. Call SetHolder before
 * BeginInitialization, since the layer lock is only taken while a holder is set;
 * SetFiducialSources or StartInitialization come next. Finished reports whether the run was
 * canceled, and EndInitialization or Dispose releases the holder, view models and lock.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Types;
using GongSolutions.Wpf.DragDrop.Utilities;
using Maps.Common.Services;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.Plugins.Tracking;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.CompilerServices;
using Rendario.Applications.Perseus.HolderManager;
using Maps.Plugins.DataTypes.WorkflowStatus;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Angle = Rendario.Common.Quantities.Angle;
using ImageFormat = Rendario.Applications.Perseus.Project.ImageFormat;

namespace Maps.UI.ViewModels
{
    public class HolderInitializationViewModel : ViewModelBase
    {
        /// <summary>
        /// Token for the read-write lock on the holder layer; any previous token is disposed before
        /// a new one is taken.
        /// </summary>
        private IDisposable layerLock;
        /// <summary>
        /// The services are looked up through MapsServices on every access rather than cached.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private IHolderDefinitonManager holderDefinitonManager => MapsServices.GetService<IHolderDefinitonManager>();
        private IHolderServiceInternal holderService => MapsServices.GetService<IHolderServiceInternal>();
        private IImageDataService ImageDataService => MapsServices.GetService<IImageDataService>();
        private ILayerLockService layerLockService => MapsServices.GetService<ILayerLockService>();

        private IPerseusApplication Application { get; }
        private HolderLayer Holder { get; set; }
        private MainWindowViewModel MainWindowViewModel { get; }
        private Guid PluginGuid { get; set; }

        public event EventHandler<EventArgs<bool>> Finished;
        public List<HolderFiducialViewModel> FiducialViewModels { get; private set; }

        private HolderFiducialViewModel selectedFiducial;
        /// <summary>
        /// Keeps the IsSelected flag on the selected view model alone: the old one is cleared, the
        /// new one set, and a change is raised only when the value differs.
        /// </summary>
        public HolderFiducialViewModel SelectedFiducial
        {
            get { return selectedFiducial; }
            set
            {
                if (selectedFiducial != value)
                {
                    if (selectedFiducial != null)
                    {
                        selectedFiducial.IsSelected = false;
                    }
                    selectedFiducial = value;
                    if (selectedFiducial != null)
                    {
                        selectedFiducial.IsSelected = true;
                    }
                    OnPropertyChanged(nameof(SelectedFiducial));
                }
            }
        }

        public int RequiredFiducialNumber
        {
            get { return Get<int>(); }
            set { Set(value); }
        }

        /// <summary>
        /// With no holder the lifted comparison null &gt;= n is false, so nothing counts as
        /// sufficient.
        /// </summary>
        public bool SufficientFiducialsLocated => Holder?.LocatedFiducialsNumber >= RequiredFiducialNumber;

        public IMapsAsyncCommand FindFiducialsCommand { get; }
        public IMapsCommand InitializeHolderCommand { get; }
        public IMapsCommand AbortCommand { get; }

        private bool CanExecuteFindFiducialsCommand()
        {
            // True when at least one fiducial has both a target and a reference image; a null
            // holder or fiducial list gives null, which "== true" turns into false.
            return Holder?.Fiducials?.Any(fid => fid.TargetImage != null && fid.GetReferenceImage() != null) == true;
        }

        private bool CanExecuteInitializeHolderCommand()
        {
            return SufficientFiducialsLocated;
        }

        public HolderInitializationViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainWindowViewModel)
            : base()
        {
            this.Application = perseusApplication;
            this.MainWindowViewModel = mainWindowViewModel;
            // Holder_FiducialChanged re-queries these can-execute delegates whenever a fiducial
            // changes.
            this.FindFiducialsCommand = new MapsAsyncCommand(this.FindFiducials, this.CanExecuteFindFiducialsCommand, "FindFiducialsCommand");
            this.InitializeHolderCommand = new MapsCommand(_ => this.InitializeHolder(), this.CanExecuteInitializeHolderCommand, "InitializeHolderCommand");
            this.AbortCommand = new MapsCommand(_ => this.Abort(), "AbortCommand");
        }

        /// <summary>
        /// Does nothing if no holder has been set yet.
        /// </summary>
        public void BeginInitialization()
        {
            SetHolderLayerLock(true);
        }

        public void EndInitialization()
        {
            Cleanup();
        }

        /// <summary>
        /// Passing the current holder again is a no-op. Otherwise the previous holder is cleaned
        /// up, which also releases its lock, and one view model is built per fiducial.
        /// </summary>
        public void SetHolder(HolderLayer holder)
        {
            if (this.Holder != holder)
            {
                Cleanup();
                // The list is replaced even for a null holder, so bindings see an empty list and
                // the selection becomes null.
                FiducialViewModels = new List<HolderFiducialViewModel>();
                Holder = holder;
                if (Holder != null)
                {
                    Holder.FiducialChanged += Holder_FiducialChanged;
                    foreach (FiducialInfo fidInfo in Holder.Fiducials)
                    {
                        FiducialViewModels.Add(new HolderFiducialViewModel(Application, this, this.MainWindowViewModel.ViewerControlViewModel, fidInfo));
                    }
                    int noFid = Holder.Fiducials.Count();
                    // Capped at three: 5 fiducials require 3, 2 require 2, and 0 require 0.
                    RequiredFiducialNumber = 3 < noFid ? 3 : noFid;
                }
                OnPropertyChanged(nameof(FiducialViewModels));
                SelectedFiducial = FiducialViewModels.FirstOrDefault();
            }
        }

        /// <summary>
        /// Disposes the fiducial view models, unsubscribes, and calls the holder's CleanUp. It then
        /// releases the lock before dropping the holder reference.
        /// </summary>
        private void Cleanup()
        {
            if (Holder != null)
            {
                if (FiducialViewModels != null)
                {
                    foreach (var fidVm in FiducialViewModels)
                    {
                        fidVm.Dispose();
                    }
                }
                this.Holder.FiducialChanged -= Holder_FiducialChanged;
                Holder.CleanUp();
                SetHolderLayerLock(false);
                Holder = null;
            }
            // The selection is cleared even when no holder was bound.
            SelectedFiducial = null;
        }

        /// <summary>
        /// Being async void, callers cannot await completion, and exceptions from the sources step
        /// are not returned to them.
        /// </summary>
        public async void SetFiducialSources(Guid pluginGuid, IList<IFiducialSourceInfo> fiducialList)
        {
            await SetFiducialSourcesInternal(pluginGuid, fiducialList);
        }

        /// <summary>
        /// Sets the targets, searches every fiducial, and then either asks for confirmation through
        /// InitializeHolder or warns that manual placement is needed.
        /// </summary>
        public async void StartInitialization(Guid pluginGuid, IList<IFiducialSourceInfo> fiducialList)
        {
            await SetFiducialSourcesInternal(pluginGuid, fiducialList);
            await FindFiducials();
            if (SufficientFiducialsLocated)
            {
                InitializeHolder();
            }
            else
            {
                DialogService.ShowMessage("Holder initialization",
                    "Holder initialization could not find enough fiducial locations.\r\n"+
                    "Find fiducial locations manually to continue.",
                    ButtonPreset.Okay, MessageDialog.DialogIcon.Warning);
            }
        }

        /// <summary>
        /// The work runs on the thread pool while a waiting dialog is shown; the using block closes
        /// the dialog also when an exception escapes.
        /// </summary>
        private async Task SetFiducialSourcesInternal(Guid pluginGuid, IList<IFiducialSourceInfo> fiducialList)
        {
            PluginGuid = pluginGuid;

            using (DialogService.ShowWaitingDialog("Holder initialization", "Preparing holder initialization..."))
            {
                await Task.Run(() =>
                {
                    Holder.SetActivePlugin(pluginGuid);
                    foreach (IFiducialSourceInfo fiducialSource in fiducialList)
                    {
                        // Matched by FiducialGuid. An unknown guid stops the loop, so targets set
                        // for earlier sources remain.
                        FiducialInfo fid = Holder.Fiducials.FirstOrDefault(f => f.FiducialGuid == fiducialSource.FiducialInfo.FiducialGuid);
                        if (fid == null)
                        {
                            throw new ArgumentException($"Unknown fiducial provided ({fiducialSource.FiducialInfo.FiducialGuid})");
                        }
                        SetFiducialTargetFromLayer(fid, fiducialSource.LayerGuid);
                    }
                });
            }
        }

        /// <summary>
        /// Renders the layer's image pyramid as a TIFF file into the project folder. It then wraps
        /// that file in an aligned ImageLayer with the source layer's field width and stage
        /// position, and makes it the fiducial's target.
        /// </summary>
        private void SetFiducialTargetFromLayer(FiducialInfo fiducial, Guid layerGuid)
        {
            fiducial.SetTarget(null, null, null, null); // remove reference

            string fileName = fiducial.GetFiducialTargetFilename();
            string fidTargetFilePath = Path.Combine(projectService.CurrentProject.FileSystemLocation, fileName);

            ImagePyramidLayer layer = projectService.CurrentProject.FindLayer(layerGuid) as ImagePyramidLayer;

            // Creates the holder, fiducial and target directories before the pyramid is written.
            EnsureFiducialDirectoriesExists(fiducial);
            try
            {
                ImageDataService.DrawPyramidToFile(layerGuid, fidTargetFilePath, null, ImageFormat.Tiff);
            }
            catch (Exception ex)
            {
                Log.Error($"Cannot draw pyramid of layer {layerGuid} to file", ex);
                // Logs the failure and wraps it with the fiducial's id; the exception leaves
                // Task.Run and reaches the awaiting SetFiducialSourcesInternal.
                throw new Exception($"Cannot retrieve image for fiducial {fiducial.FiducialGuid}", ex);
            }
            ImageLayer fiducialImageLayer = new ImageLayer(projectService.CurrentProject.FileSystemLocation, fileName);
            fiducialImageLayer.HorizontalFieldWidth = layer.HorizontalFieldWidth;
            fiducialImageLayer.StagePosition = layer.StagePosition;
            fiducialImageLayer.IsAligned = true;
            // pass on the reference stage position
            DispatcherService.Invoke(new Action(() =>
            {
                // Setting the target is dispatched to the UI thread; a stage position without a
                // rotation R yields an angle of zero.
                fiducial.SetTarget(layer.StagePosition, null, layer.StagePosition.R ?? new Angle(0), fiducialImageLayer);
            }));

            // First throws if no view model wraps this fiducial; SetHolder builds them from the
            // same fiducial list.
            var fiducialVm = FiducialViewModels.First(fvm => fvm.Fiducial == fiducial);
            fiducialVm.FiducialApparentRotation = 0;
        }

        private void SetFiducialTargetFromAcquisition(FiducialInfo fiducial)
        {
        }

        /// <summary>
        /// Creates three nested levels (holder data, fiducial data, fiducial target) one at a time
        /// and returns the deepest path.
        /// </summary>
        private string EnsureFiducialDirectoriesExists(FiducialInfo fiducial)
        {
            string path = Path.Combine(projectService.CurrentProject.FileSystemLocation, Holder.HolderDataDirectory);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path = Path.Combine(path, fiducial.DataDirectoryName);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            path = Path.Combine(path, fiducial.DataTargetDirectoryName);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Any existing lock is disposed first, so at most one is held. Passing false, or having no
        /// holder, only releases it.
        /// </summary>
        private void SetHolderLayerLock(bool locklayer)
        {
            layerLock?.Dispose();
            if (Holder != null && locklayer)
            {
                layerLock = layerLockService[Holder.Guid].LockFor(LayerPermission.ReadWrite);
            }
        }

        /// <summary>
        /// Shows a progress dialog and searches each fiducial that has a target image on a
        /// background task, storing the found location as the target offset.
        /// </summary>
        private async Task FindFiducials()
        {
            IProgressDialogViewModel<IProgressContentViewModel> progressDialog = DialogFactoryService.CreateProgressDialog("Holder initialization", "Finding fiducials...");
            progressDialog.IsSendToBackgroundVisible = false;
            progressDialog.Content.UpdateProgress(0);
            using (progressDialog)
            {
                progressDialog.ShowDialog();

                await Task.Run(() =>
                {
                    // Only fiducials with a target image are counted, so progress ends at 100
                    // after the last one: with 4 targets it reads 25, 50, 75, 100.
                    int count = Holder.Fiducials.Count(fid => fid.TargetImage != null);
                    double progress = 0;

                    // Cancellation is checked between fiducials, so a search already running
                    // completes before the loop stops.
                    using (var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(progressDialog.CancellationToken))
                    {
                        foreach (FiducialInfo fiducial in Holder.Fiducials)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }
                            if (fiducial.TargetImage != null)
                            {
                                progressDialog.Content.Description = "Processing " + fiducial.Name;
                                // The selection change is passed to Asynchronize rather than set
                                // directly from the worker thread, so the processed fiducial is
                                // selected in the view.
                                Asynchronize(new Action(() => SelectedFiducial = FiducialViewModels.First(fid => fid.Fiducial.FiducialGuid == fiducial.FiducialGuid)));

                                // The old offset is cleared first; the search result, possibly
                                // null, then replaces it.
                                fiducial.SetTargetLocationOffset(null);

                                Point? location = HolderUtils.FindFiducialLocation(fiducial);
                                fiducial.SetTargetLocationOffset(location);

                                ++progress;
                                progressDialog.Content.UpdateProgress(100d * (progress / count));
                            }
                        }
                    }
                    // Reached also after cancellation.
                    progressDialog.Content.UpdateProgress(100);
                });
            }
        }

        /// <summary>
        /// Checks sufficiency again because the method is also reached from StartInitialization.
        /// Answering No leaves the holder unchanged so the user can correct the locations.
        /// </summary>
        private void InitializeHolder()
        {
            if (!SufficientFiducialsLocated)
            {
                DialogService.ShowMessage("Holder initialization failed",
                    "Holder initialization could not find enough fiducial locations. The holder cannot be aligned.",
                    ButtonPreset.Okay, MessageDialog.DialogIcon.Error);
                return;
            }
            var result = DialogService.ShowMessage("Holder Initialization",
                "Fiducial locations succesfully found for the holder initialization.\r\n"+
                "Verify the fiducial locations. Correct any misplaced fiducials and continue.\r\n" +
                    "Initialize the holder using the current locations?",
                    ButtonPreset.YesNo, MessageDialog.DialogIcon.Question);

            if (result == MessageDialog.Result.Yes)
            {
                // Locations are saved before Initialize; the holder is then flagged aligned and
                // cleaned up, and Finished reports a non-canceled run.
                FinishFiducials();
                Holder.Initialize();
                Holder.Aligned = true;
                Holder.CleanUp();
                OnFinished(false);
            }
        }

        /// <summary>
        /// Only fiducials in LocatedFiducials are saved.
        /// </summary>
        private void FinishFiducials()
        {
            foreach (FiducialInfo fid in Holder.LocatedFiducials)
            {
                fid.SaveLocation();
            }
        }

        /// <summary>
        /// Asks for confirmation only when some locations would be lost; with none located, or no
        /// holder, it finishes as canceled at once.
        /// </summary>
        private void Abort()
        {
            bool? confirmed = true;
            if (Holder != null && Holder.LocatedFiducialsNumber > 0)
            {
                confirmed = DialogService.ShowMessage("Holder initialization",
                    "Cancel the holder initialization? Current locations will be discarded",
                    ButtonPreset.YesNo, MessageDialog.DialogIcon.Question) == MessageDialog.Result.Yes;
            }
            if (confirmed == true)
            {
                OnFinished(true);
            }
        }

        /// <summary>
        /// The event argument is true for a canceled run and false for a completed initialization.
        /// </summary>
        private void OnFinished(bool canceled)
        {
            Finished?.Invoke(this, new EventArgs<bool>(canceled));
        }

        /// <summary>
        /// Re-evaluates both commands, since their availability depends on fiducial images and
        /// located counts.
        /// </summary>
        private void Holder_FiducialChanged(object sender, EventArgs e)
        {
            FindFiducialsCommand.RaiseCanExecuteChanged();
            InitializeHolderCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Managed disposal releases the holder, view models and lock through Cleanup.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                Cleanup();
            }
            base.OnDispose(disposing);
        }
    }
}
