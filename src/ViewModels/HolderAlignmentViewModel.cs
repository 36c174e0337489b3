namespace Maps.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;

    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;
    using Rendario.Applications.SAL;
    using Rendario.Common.Quantities;
    using Rendario.Types;

    using Maps.Common.Extensions;
    using Maps.Common.PerseusBase;
    using Maps.Common.Services;
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
    using Maps.Plugins.ViewModels;

    using Angle = Rendario.Common.Quantities.Angle;
    using Length = Rendario.Common.Quantities.Length;

    /// <summary>
    /// This class view model provides all ui interactions of 
    /// user during holder alignment.
    /// </summary>
    public class HolderAlignmentViewModel : AlignmentControlViewModelBase
    {
        /// <summary>
        /// The property name raised when the holder local offset changes.
        /// </summary>
        public const string HolderLocalOffsetPropName = "HolderLocalOffset";

        /// <summary>
        /// The perseus application.
        /// </summary>
        private readonly IPerseusApplication perseusApplication;

        /// <summary>
        /// The main window view model.
        /// </summary>
        private readonly MainWindowViewModel mainWindowViewModel;

        /// <summary>
        /// The layout service.
        /// </summary>
        private readonly ILayoutService layoutService;

        /// <summary>
        /// The layer lock service.
        /// </summary>
        private readonly ILayerLockService layerLockService;

        /// <summary>
        /// The prompt acknowledged signal.
        /// </summary>
        private ManualResetEvent signalPromptFinished = new ManualResetEvent(false);

        /// <summary>
        /// The layer lock disposable.
        /// </summary>
        private IDisposable layerLock;

        /// <summary>
        /// The stale layer list.
        /// </summary>
        private IList<ILayer> staleDataList;

        /// <summary>
        /// The acquired finished delegate.
        /// </summary>
        private AcquireFinishedDelegate acquiredFinished;

        /// <summary>
        /// The fiducialControl visible.
        /// </summary>
        private Visibility fiducialControlVisible = Visibility.Collapsed;

        /// <summary>
        /// Fiducial selected during adjust prompt.
        /// </summary>
        private HolderFiducialViewModel adjustedFiducial;

        /// <summary>
        /// The dialog result from prompt.
        /// </summary>
        private AdjustResponse adjustResponse;

        /// <summary>
        /// The holder.
        /// </summary>
        private HolderLayer holder;

        /// <summary>
        /// The was run once.
        /// </summary>
        private bool wasRunOnce;

        /// <summary>
        /// The fiducials.
        /// </summary>
        [NonSerialized]
        private List<HolderFiducialViewModel> fiducialList;

        /// <summary>
        /// The fiducial requests.
        /// </summary>
        private List<FiducialRequest> fiducialRequests;

        /// <summary>
        /// The required fiducial number.
        /// </summary>
        private int requiredFiducialNumber;

        /// <summary>
        /// Visibility of menu.
        /// </summary>
        private bool holderAlignmentMenuVisible;

        /// <summary>
        /// An indication whether the fiducial buttons in menu are visible.
        /// </summary>
        private bool holderFiducialButtonsVisible;

        /// <summary>
        /// An indication whether the holder alignment job buttons in menu are visible.
        /// </summary>
        private bool holderAlignJobButtonsVisible;

        /// <summary>
        /// The selected fidcual.
        /// </summary>
        private HolderFiducialViewModel selectedFiducial;

        /// <summary>
        /// The acquisition job finished with exception.
        /// </summary>
        private bool acquireJobFinishedWithException;

        /// <summary>
        /// Enables the continue command.
        /// </summary>
        private bool ContinueCommandEnabled;

        /// <summary>
        /// Enables the reacquire fiducial command.
        /// </summary>
        private bool ReacquireFiducialCommandEnabled;

        /// <summary>
        /// Enables the skip fiducial command.
        /// </summary>
        private bool SkipFiducialCommandEnabled;

        /// <summary>
        /// Enables the abort command.
        /// </summary>
        private bool AbortCommandEnabled;

        /// <summary>
        /// Enables the acquire failed fiducials command.
        /// </summary>
        private bool AcquireFailedFiducialsCommandEnabled;

        /// <summary>
        /// Enables the align command.
        /// </summary>
        private bool AlignCommandEnabled;

        /// <summary>
        /// Enables the acquire and align command.
        /// </summary>
        private bool AcquireAndAlignCommandEnabled;

        /// <summary>
        /// Enables the acquire all fiducials command.
        /// </summary>
        private bool AcquireAllFiducialsCommandEnabled;

        /// <summary>
        /// Enables the close alignment command.
        /// </summary>
        private bool CloseAlignmentCommandEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="HolderAlignmentViewModel" /> class.
        /// </summary>
        /// <param name="perseusApplication">The perseus application.</param>
        /// <param name="mainWindowViewModel">The main window view model.</param>
        public HolderAlignmentViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainWindowViewModel)
            : base(perseusApplication, mainWindowViewModel)
        {
            this.perseusApplication = perseusApplication;
            this.mainWindowViewModel = mainWindowViewModel;

            this.layoutService = this.perseusApplication.ServiceContainer.GetService<ILayoutService>();
            this.layerLockService = this.perseusApplication.ServiceContainer.GetService<ILayerLockService>();

            this.ShowFiducialCommand = new MapsCommand(this.ShowFiducial, "ShowFiducialCommand");
            this.AcquireAndAlignCommand = new MapsCommand(_ => this.AcquireAndAlign(), () => this.AcquireAndAlignCommandEnabled, "AcquireAndAlignCommand");
            this.AcquireAllFiducialsCommand = new MapsCommand(_ => this.AcquireFiducials(false), () => this.AcquireAllFiducialsCommandEnabled, "AcquireAllFiducialsCommand");
            this.AcquireFiducialCommand = new MapsCommand(
                param => 
                    {
                    this.AcquireFiducials(
                        new List<FiducialRequest>() {
                                new FiducialRequest((FiducialInfo)param, null)
                            },
                        false,
                        false,
                        this.UpdateState);
                    },
                "AcquireFiducialCommand");
            this.AcquireFailedFiducialsCommand = new MapsCommand(_ => this.AcquireFiducials(true), () => this.AcquireFailedFiducialsCommandEnabled, "AcquireFailedFiducialsCommand");
            this.AlignCommand = new MapsCommand(_ => this.AlignAction(), () => this.AlignCommandEnabled, "AlignCommand");
            this.QuickAlignCommand = new MapsCommand(param => this.QuickAlignToHolder(3, null, null), "QuickAlignCommand");
            this.InitializeCommand = new MapsCommand(param => this.InitializeHolder(), "InitializeCommand");
            this.CloseAlignmentCommand = new MapsCommand(_ => this.CloseAlignmentMode(), () => this.CloseAlignmentCommandEnabled, "CloseAlignmentCommand");
            this.AcquireFiducialHereCommand = new MapsCommand(param => this.AcquireFiducialHere(this.ParseCommandParameter((string)param)), "AcquireFiducialHereCommand");
            this.ReacquireFiducialCommand = new MapsCommand(_ => this.FinishManualFiducialAdjust(AdjustResponse.ReAcquire), () => this.ReacquireFiducialCommandEnabled, "ReacquireFiducialCommand");
            this.SkipFiducialCommand = new MapsCommand(_ => this.FinishManualFiducialAdjust(AdjustResponse.SkipFiducial), () => this.SkipFiducialCommandEnabled, "SkipFiducialCommand");
            this.ContinueCommand = new MapsCommand(_ => this.FinishManualFiducialAdjust(AdjustResponse.Continue), () => this.ContinueCommandEnabled, "ContinueCommand");
            this.AbortCommand = new MapsCommand(_ => this.AbortManualFiducialAdjust(), () => this.AbortCommandEnabled, "AbortCommand");
            this.PlaceFiducialCommand = new MapsCommand(param => this.PlaceFiducialHere(this.ParseCommandParameter((string)param)), () => this.PlaceFiducialEnabled, "PlaceFiducialCommand");

            this.AlignmentCompleted = false;
            this.Holder = null;
            this.HolderAlignmentMenuVisible = false;

            if (this.perseusApplication.ActiveMicroscopeManager != null)
            {
                this.perseusApplication.ActiveMicroscopeManager.IsConnectedChanged += this.ActiveMicroscopeManager_IsConnectedChanged;
            }

            var jobDirector = this.perseusApplication.AcquisitionJobDirector;
            jobDirector.JobStarted += this.JobDirector_JobStarted;
            jobDirector.JobCompleted += this.JobDirector_JobCompleted;
            jobDirector.Error += this.JobDirector_Error;
            jobDirector.StateChanged += this.JobDirector_StateChanged;

            this.UpdateState();
        }

        /// <summary>
        /// Starts the alignment.
        /// </summary>
        public void StartAlignment()
        {
            var holderService = MapsServices.GetService<IHolderService>();

            // The holder is bound to the plugin of the current holder acquisition before alignment
            // mode starts. A null guid is passed through when there is none.
            this.Holder?.SetActivePlugin(holderService.CurrentHolderAcquisition?.PluginGuid);

            // The holder alignment state begins the align mode with its layouts.
            this.OnShowHolderAlignment();
        }

        /// <summary>
        /// Ends the alignment.
        /// </summary>
        public void EndAlignment()
        {
            // Aborting first releases any job thread waiting on a prompt before alignment mode is
            // torn down.
            this.AbortManualFiducialAdjust();
            this.EndAlignmentMode();
        }

        /// <summary>
        /// Finish event.
        /// </summary>
        public event EventHandler Finished;

        /// <summary>
        /// Canceled event.
        /// </summary>
        public event EventHandler Cancelled;

        /// <summary>
        /// Gets or sets the holder.
        /// </summary>
        public HolderLayer Holder
        {
            get
            {
                return this.holder;
            }

            private set
            {
                if (this.holder != value)
                {
                    if (this.holder != null)
                    {
                        this.holder.LocalOffsetChanged -= this.holder_LocalOffsetChanged;
                    }

                    this.holder = value;

                    if (this.holder != null)
                    {
                        this.holder.LocalOffsetChanged += this.holder_LocalOffsetChanged;
                    }

                    this.OnPropertyChanged("HolderMenuEnabled");
                }
            }
        }

        /// <summary>
        /// Gets the fiducials.
        /// </summary>
        public List<HolderFiducialViewModel> Fiducials
        {
            get
            {
                if (this.fiducialList == null)
                {
                    this.fiducialList = new List<HolderFiducialViewModel>();
                }

                return this.fiducialList;
            }
        }

        /// <summary>
        /// Gets the number of fiducials required for alignment.
        /// </summary>
        public int RequiredFiducialNumber
        {
            get
            {
                return this.requiredFiducialNumber;
            }

            set
            {
                if (this.requiredFiducialNumber != value)
                {
                    this.requiredFiducialNumber = value;
                    this.OnPropertyChanged("RequiredFiducialNumber");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether sufficient fiducials are located for alignment.
        /// </summary>
        public bool SufficientFiducialsLocated
        {
            get
            {
                return this.Holder != null && this.Holder.LocatedFiducialsNumber >= this.RequiredFiducialNumber;
            }
        }

        /// <summary>
        /// Gets a value indicating whether alignment is completed.
        /// </summary>
        public bool AlignmentCompleted { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the holder menu is enabled.
        /// </summary>
        public bool HolderMenuEnabled
        {
            get
            {
                return this.Holder != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the holder menu is visible.
        /// </summary>
        public bool HolderAlignmentMenuVisible
        {
            get
            {
                return this.holderAlignmentMenuVisible;
            }

            private set
            {
                if (this.holderAlignmentMenuVisible != value)
                {
                    this.holderAlignmentMenuVisible = value;
                    this.OnPropertyChanged("HolderAlignmentMenuVisible");
                }
            }
        }

        /// <summary>
        /// Gets the header of the AcquireFiducialAtStageMenuOption menu option in Fiducial Alignment.
        /// </summary>
        public string AcquireFiducialHereHeader
        {
            get
            {
                if (this.SelectedFiducial != null)
                {
                    return "Acquire fiducial " + this.SelectedFiducial.DisplayName + " here";
                }

                return "Acquire fiducial here";
            }
        }

        /// <summary>
        /// Gets or sets the value indicating whether the fiducial buttons in menu are visible.
        /// </summary>
        public bool HolderFiducialButtonsVisible
        {
            get
            {
                return this.holderFiducialButtonsVisible;
            }

            set
            {
                if (this.holderFiducialButtonsVisible != value)
                {
                    this.holderFiducialButtonsVisible = value;
                    this.OnPropertyChanged("HolderFiducialButtonsVisible");
                }
            }
        }

        /// <summary>
        /// Gets or sets the value indicating whether the holder alignment job buttons in menu are visible.
        /// </summary>
        public bool HolderAlignJobButtonsVisible
        {
            get
            {
                return this.holderAlignJobButtonsVisible;
            }

            set
            {
                if (this.holderAlignJobButtonsVisible != value)
                {
                    this.holderAlignJobButtonsVisible = value;
                    this.OnPropertyChanged("HolderAlignJobButtonsVisible");
                }
            }
        }

        /// <summary>
        /// Gets or sets the visibility state of the fiducial control.
        /// </summary>
        public Visibility FiducialControlVisible
        {
            get
            {
                return this.fiducialControlVisible;
            }

            set
            {
                if (this.fiducialControlVisible != value)
                {
                    this.fiducialControlVisible = value;
                    this.OnPropertyChanged("FiducialControlVisible");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the acquire fiducial here command is enabled.
        /// </summary>
        public bool AcquireFiducialHereEnabled
        {
            get
            {
                return this.perseusApplication.AcquisitionJobDirector.State == JobState.Idle &&
                    this.mainWindowViewModel.ViewerControlViewModel.AlignmentMode == AlignmentMode.Holder &&
                    this.selectedFiducial != null;
            }
        }

        /// <summary>
        /// Gets the cached fiducial requests used for the holder alignment job.
        /// </summary>
        public List<FiducialRequest> FiducialRequests
        {
            get
            {
                return this.fiducialRequests;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the place fiducial command is enabled.
        /// </summary>
        public bool PlaceFiducialEnabled
        {
            get
            {
                return this.SelectedFiducial != null && !this.SelectedFiducial.Acquired;
            }
        }

        /// <summary>
        /// Gets or sets the selected fiducial view model.
        /// </summary>
        public HolderFiducialViewModel SelectedFiducial
        {
            get
            {
                return this.selectedFiducial;
            }

            set
            {
                if (this.selectedFiducial != value)
                {
                    if (this.selectedFiducial != null)
                    {
                        this.selectedFiducial.IsSelected = false;
                    }

                    this.selectedFiducial = value;

                    if (this.selectedFiducial != null)
                    {
                        this.selectedFiducial.IsSelected = true;
                    }

                    this.OnPropertyChanged("PlaceFiducialEnabled");
                    this.OnPropertyChanged("AcquireFiducialHereEnabled");
                    this.OnPropertyChanged("SelectedFiducial");
                    this.OnPropertyChanged("AcquireFiducialHereHeader");
                }

                // CanExecute is raised even when the selection is unchanged, because the Acquired
                // state of the same fiducial may have changed.
                this.PlaceFiducialCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets the Header value of the Place Fiducial menu option.
        /// </summary>
        public string PlaceFiducialHeader
        {
            get
            {
                if (this.SelectedFiducial != null)
                {
                    return "Expect fiducial " +
                            this.SelectedFiducial.Fiducial.Name + " here";
                }

                return "Expect selected fiducial here";
            }
        }

        /// <summary>
        /// Gets the show fiducial command.
        /// </summary>
        public IMapsCommand ShowFiducialCommand { get; }

        /// <summary>
        /// Gets the acquire and align command.
        /// </summary>
        public IMapsCommand AcquireAndAlignCommand { get; }

        /// <summary>
        /// Gets the acquire all fiducials command.
        /// </summary>
        public IMapsCommand AcquireAllFiducialsCommand { get; }

        /// <summary>
        /// Gets the acquire fiducial command.
        /// </summary>
        public IMapsCommand AcquireFiducialCommand { get; }

        /// <summary>
        /// Gets the acquire failed fiducials command.
        /// </summary>
        public IMapsCommand AcquireFailedFiducialsCommand { get; }

        /// <summary>
        /// Gets the align command.
        /// </summary>
        public IMapsCommand AlignCommand { get; }

        /// <summary>
        /// Gets the quick align to holder command.
        /// </summary>
        public IMapsCommand QuickAlignCommand { get; }

        /// <summary>
        /// Gets the initialize command.
        /// </summary>
        public IMapsCommand InitializeCommand { get; }

        /// <summary>
        /// Gets the close alignment command.
        /// </summary>
        public IMapsCommand CloseAlignmentCommand { get; }

        /// <summary>
        /// Gets the acquire fiducial at stage command.
        /// </summary>
        public IMapsCommand AcquireFiducialHereCommand { get; }

        /// <summary>
        /// Gets the reacquire fiducial command.
        /// </summary>
        public IMapsCommand ReacquireFiducialCommand { get; }

        /// <summary>
        /// Gets the skip fiducial command.
        /// </summary>
        public IMapsCommand SkipFiducialCommand { get; }

        /// <summary>
        /// Gets the continue command.
        /// </summary>
        public IMapsCommand ContinueCommand { get; }

        /// <summary>
        /// Gets the abort command.
        /// </summary>
        public IMapsCommand AbortCommand { get; }

        /// <summary>
        /// Gets the place fiducial command.
        /// </summary>
        public IMapsCommand PlaceFiducialCommand { get; }

        /// <summary>
        /// Sets the state of the fiducial to Acquired.
        /// </summary>
        /// <param name="fiducial"> The fiducial.</param>
        /// <param name="e"> The event arguments.</param>
        public void UpdateFiducial(HolderFiducialViewModel fiducial, FiducialChangedEventArgs e)
        {
            // Both updates are queued onto the UI thread, because fiducial change notifications
            // can come from the job thread.
            this.Asynchronize(new System.Action(delegate { this.UpdateFiducialState(fiducial, e); }));
            this.Asynchronize(new System.Action(this.UpdateState));
        }

        /// <summary>
        /// Finishes manual adjust of the fiducial with the user's choice.
        /// </summary>
        /// <param name="response"> User's choice.</param>
        public void FinishManualFiducialAdjust(AdjustResponse response)
        {
            // Live imaging is stopped and waited for before the job thread is released, so the
            // resumed acquisition does not run while live imaging still holds the microscope.
            if (this.layoutService.ActualLayout == this.layoutService.LiveImagingLayout)
            {
                this.mainWindowViewModel.LiveImagingViewModel.StopLiveImagingAndWait();
            }

            this.ReacquireFiducialCommandEnabled = false;
            this.ReacquireFiducialCommand.RaiseCanExecuteChanged();
            this.ContinueCommandEnabled = false;
            this.ContinueCommand.RaiseCanExecuteChanged();
            this.SkipFiducialCommandEnabled = false;
            this.SkipFiducialCommand.RaiseCanExecuteChanged();
            this.AbortCommandEnabled = false;
            this.AbortCommand.RaiseCanExecuteChanged();

            // These fields must be set before Set on the next line, because the job thread reads
            // adjustResponse as soon as the signal is raised.
            this.mainWindowViewModel.ManualAdjustInProgress = false;
            this.adjustResponse = response;
            this.adjustedFiducial = null;
            this.signalPromptFinished.Set();
        }

        /// <summary>
        /// Changes the selected fiducial when the active fiducial changes.
        /// </summary>
        /// <param name="fiducialRequest">The active fiducial request.</param>
        public void AcitveFiducialChanged(FiducialRequest fiducialRequest)
        {
            for (int i = 0; i < this.Fiducials.Count; i++)
            {
                if (this.Fiducials[i].Fiducial == fiducialRequest.Fiducial)
                {
                    this.SelectedFiducial = this.Fiducials[i];
                    break;
                }
            }
        }

        /// <summary>
        /// Coarsely aligns the project to the holder using the expected fiducial locations.
        /// </summary>
        /// <param name="pointCount">The dictionary count limit.</param>
        /// <param name="oldPlatform">The old acqusition platform.</param>
        /// <param name="newPlatform">The new acqusition platform.</param>
        public void QuickAlignToHolder(int pointCount, Guid? oldPlatform, Guid? newPlatform)
        {
            // The coarse alignment runs only for an initialized holder on a connected microscope
            // manager whose holder reports alignment support. Otherwise nothing happens.
            if (this.Holder != null &&
                this.Holder.Initialized &&
                this.perseusApplication.ActiveMicroscopeManager != null &&
                this.Holder.GetAlignmentSupported(out string motorName))
            {
                var holderService = MapsServices.GetService<IHolderService>();
                this.Holder?.SetActivePlugin(holderService.CurrentHolderAcquisition?.PluginGuid);

                List<PointMapping> points = new List<PointMapping>();

                Angle microscopeTheta =
                    this.perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
                // Each pair maps a fiducial's project location to its expected stage location at
                // the current rotation. Only the first pointCount fiducials are used, so the
                // command's 3 gives at most three pairs.
                foreach (FiducialInfo fiducial in this.Holder.Fiducials)
                {
                    PointLength projectOrigin =
                        fiducial.GetProjectStageLocation(microscopeTheta);
                    Point foundPoint = new Point(projectOrigin.X.RawValue, projectOrigin.Y.RawValue);

                    PointLength center =
                        fiducial.GetExpectedStageLocation(microscopeTheta);
                    Point actualOrigin = new Point(center.X.RawValue, center.Y.RawValue);

                    points.Add(new PointMapping(foundPoint, actualOrigin));
                    // The check happens after each Add, so a pointCount of 0 or less never stops
                    // the loop and every fiducial is used.
                    if (points.Count == pointCount)
                    {
                        break;
                    }
                }

                // The stale list built in BeginAlignMode is reused when present. It is only
                // rebuilt here when alignment mode is not active.
                if (this.staleDataList == null)
                {
                    this.staleDataList = new List<ILayer>();
                    foreach (ILayer group in ProjectService.CurrentProject.LayerGroups)
                    {
                        FillStaleList(this.staleDataList, group);
                    }
                }

                string holderAlignReport = string.Empty;

                // Without a new platform, the active microscope's plugin is named in the report.
                Guid platform = newPlatform ?? this.perseusApplication.ActiveMicroscopeManager.PluginGuid;

                if (oldPlatform != null)
                {
                    holderAlignReport = "Holder coarse align between platforms: " + oldPlatform + " and " + platform;
                }
                else
                {
                    holderAlignReport = "Holder coarse align platform: " + platform;
                }

                this.DataProject = ProjectService.CurrentProject;
                this.Data = this.staleDataList;
                this.ApplyAlignmentAllLayers(points, holderAlignReport);
            }
        }

        /// <summary>
        /// Sets the holder.
        /// </summary>
        /// <param name="holder"> The holder.</param>
        public void SetHolder(HolderLayer holder)
        {
            if (this.Holder != holder)
            {
                // Cleanup disposes the old fiducial view models and clears Holder before the new
                // one is set, so the event handler moves over in the Holder setter.
                this.Cleanup();

                this.AlignmentCompleted = false;
                this.fiducialList = null;
                this.SelectedFiducial = null;

                this.Holder = holder;

                if (this.Holder != null)
                {
                    this.fiducialList = new List<HolderFiducialViewModel>();

                    // Holder was already checked as non-null above, so this inner check has no
                    // effect.
                    if (this.Holder != null)
                    {
                        foreach (FiducialInfo info in this.Holder.Fiducials)
                        {
                            this.fiducialList.Add(new HolderFiducialViewModel(this.perseusApplication, this, this.mainWindowViewModel.ViewerControlViewModel, info));
                        }
                    }

                    // Requests are rebuilt to match the new holder's fiducials, so no request
                    // refers to a fiducial of the old holder.
                    this.ResetFiducialRequests();

                    int requiredCount = this.Holder.Fiducials.Count();

                    // At most two fiducials are required. For example, a holder with 4 fiducials
                    // needs 2, and one with a single fiducial needs 1.
                    this.RequiredFiducialNumber = requiredCount > 2 ? 2 : requiredCount;
                }
                else
                {
                    // Clearing the holder also leaves alignment mode and raises Finished.
                    this.EndAlignmentMode();
                }

                this.UpdateState();

                this.OnPropertyChanged("AcquireFiducialHereEnabled");
                this.OnPropertyChanged("Fiducials");
            }
        }

        /// <summary>
        /// Toggles the visibility of the fiducial control.
        /// </summary>
        /// <param name="parameter">The command parameter.</param>
        public void ShowFiducial(object parameter)
        {
            if (this.FiducialControlVisible == Visibility.Collapsed)
            {
                this.FiducialControlVisible = Visibility.Visible;
            }
            else
            {
                this.FiducialControlVisible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the fiducial list.
        /// </summary>
        public void ShowFiducialList()
        {
            this.OnRequestFiducialList();
        }

        /// <summary>
        /// Updates the menu state.
        /// </summary>
        protected sealed override void UpdateState()
        {
            base.UpdateState();

            JobState jobState = this.perseusApplication.AcquisitionJobDirector.State;

            if (jobState != JobState.Idle)
            {
                // During a fiducial job the fiducial-level buttons replace the job buttons.
                // Closing the alignment is blocked only for that job type.
                this.HolderFiducialButtonsVisible = this.perseusApplication.AcquisitionJobDirector.CurrentJob is HolderFiducialAcquireJob;
                this.HolderAlignJobButtonsVisible = !this.HolderFiducialButtonsVisible;

                this.AlignCommandEnabled = false;
                this.AlignCommand.RaiseCanExecuteChanged();
                this.AcquireAndAlignCommandEnabled = false;
                this.AcquireAndAlignCommand.RaiseCanExecuteChanged();
                this.AcquireAllFiducialsCommandEnabled = false;
                this.AcquireAllFiducialsCommand.RaiseCanExecuteChanged();
                this.AcquireFailedFiducialsCommandEnabled = false;
                this.AcquireFailedFiducialsCommand.RaiseCanExecuteChanged();
                this.CloseAlignmentCommandEnabled = !(this.perseusApplication.AcquisitionJobDirector.CurrentJob is HolderFiducialAcquireJob);
                this.CloseAlignmentCommand.RaiseCanExecuteChanged();

                foreach (HolderFiducialViewModel fiducial in this.Fiducials)
                {
                    fiducial.SetCanAcquire(false);
                }
            }
            else
            {
                this.HolderFiducialButtonsVisible = false;
                this.HolderAlignJobButtonsVisible = true;

                // Both branches require SufficientFiducialsLocated, so aligning is possible
                // whenever a holder exists and enough fiducials are located. Whether it aligns or
                // initializes is decided in AlignAction.
                bool canAlign = this.Holder != null &&
                    ((!this.Holder.Initialized && this.SufficientFiducialsLocated) || (this.Holder.Initialized && this.SufficientFiducialsLocated));
                // Acquiring is offered only while aligning is not, with a connected microscope,
                // and when the last job did not end with an error.
                bool canAcquire = this.Holder != null && !canAlign &&
                    this.perseusApplication.ActiveMicroscopeManager != null && this.perseusApplication.ActiveMicroscopeManager.IsConnected && !this.acquireJobFinishedWithException;

                this.AcquireAndAlignCommandEnabled = canAcquire;
                this.AcquireAndAlignCommand.RaiseCanExecuteChanged();
                this.AcquireAllFiducialsCommandEnabled = this.Holder != null;
                this.AcquireAllFiducialsCommand.RaiseCanExecuteChanged();
                this.AlignCommandEnabled = canAlign;
                this.AlignCommand.RaiseCanExecuteChanged();
                // Retrying failed fiducials needs at least one finished run, a recorded job error
                // and at least one fiducial still not located.
                this.AcquireFailedFiducialsCommandEnabled = this.Holder != null && !this.Holder.AllFiducialsLocated && this.wasRunOnce && this.acquireJobFinishedWithException;
                this.AcquireFailedFiducialsCommand.RaiseCanExecuteChanged();
                this.CloseAlignmentCommandEnabled = true;
                this.CloseAlignmentCommand.RaiseCanExecuteChanged();

                foreach (HolderFiducialViewModel fiducial in this.Fiducials)
                {
                    fiducial.SetCanAcquire(canAcquire);
                }
            }

            this.OnPropertyChanged("AcquireFiducialHereEnabled");
        }

        /// <summary>
        /// Local offset of holder has changed.
        /// </summary>
        /// <param name="sender">The holder.</param>
        /// <param name="e">The event args.</param>
        private void holder_LocalOffsetChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(HolderLocalOffsetPropName);
        }

        /// <summary>
        /// Microscope connection state changed.
        /// </summary>
        /// <param name="sender">The active microscope manager.</param>
        /// <param name="e">The event args.</param>
        private void ActiveMicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            this.Asynchronize(new System.Action(this.UpdateState));
        }

        /// <summary>
        /// Job Started.
        /// </summary>
        /// <param name="sender">The job director.</param>
        /// <param name="e">The event args.</param>
        private void JobDirector_JobStarted(object sender, JobEventArgs e)
        {
            if (e.Job is HolderFiducialAcquireJob)
            {
                this.Asynchronize(new System.Action(this.JobStarted));
            }
        }

        /// <summary>
        /// Holder alignment job completed.
        /// </summary>
        /// <param name="sender">The job director.</param>
        /// <param name="e">The event args.</param>
        private void JobDirector_JobCompleted(object sender, JobEventArgs e)
        {
            if (e.Job is HolderFiducialAcquireJob)
            {
                this.Asynchronize(new System.Action(this.JobCompleted));
            }

            // The state is refreshed after every job, not only after fiducial jobs, because
            // command enablement depends on the director being idle.
            this.Asynchronize(new System.Action(this.UpdateState));
        }

        /// <summary>
        /// An alignment job has finished and with an error.
        /// </summary>
        /// <param name="sender"> The job director.</param>
        /// <param name="e">The event arguments.</param>
        private void JobDirector_Error(object sender, ErrorEventArgs e)
        {
            // The flag is set for errors from any job, not only fiducial jobs, and it disables
            // acquire-and-align until a failed-only retry or BeginAlignMode clears it.
            this.acquireJobFinishedWithException = true;
            // The current job is checked instead of an event argument, so JobCompleted runs only
            // if the failing job is still current when the error is raised.
            if (this.perseusApplication.AcquisitionJobDirector.CurrentJob is HolderFiducialAcquireJob)
            {
                this.Asynchronize(new System.Action(this.JobCompleted));
            }

            this.Asynchronize(new System.Action(this.UpdateState));
        }

        /// <summary>
        /// JobDirector State Changed.
        /// </summary>
        /// <param name="sender">The job director.</param>
        /// <param name="e">The event args.</param>
        private void JobDirector_StateChanged(object sender, EventArgs e)
        {
            this.Asynchronize(new System.Action(this.UpdateState));
        }

        /// <summary>
        /// Job started event handler.
        /// </summary>
        private void JobStarted()
        {
            this.mainWindowViewModel.HolderAlignmentInProgress = true;

            this.UpdateState();
        }

        /// <summary>
        /// Job completed event handler.
        /// </summary>
        private void JobCompleted()
        {
            // wasRunOnce gates the acquire-failed command until at least one fiducial job has
            // ended.
            this.wasRunOnce = true;

            this.mainWindowViewModel.HolderAlignmentInProgress = false;

            this.acquiredFinished?.Invoke();
        }

        /// <summary>
        /// Updates the state of the a fiducial.
        /// </summary>
        /// <param name="fiducial">The fiducial.</param>
        /// <param name="e">The event args.</param>
        private void UpdateFiducialState(HolderFiducialViewModel fiducial, FiducialChangedEventArgs e)
        {
            // Only target offset changes on the fiducial being adjusted, while a manual adjust
            // prompt is open, change Continue; all other fiducial changes are ignored here.
            if (e.PropertyChangedName == "TargetOffset" && this.mainWindowViewModel.ManualAdjustInProgress && fiducial == this.adjustedFiducial)
            {
                this.ContinueCommandEnabled = fiducial.TargetOffset.HasValue;
                this.ContinueCommand.RaiseCanExecuteChanged();
                this.PlaceFiducialCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Starts holder fiducial acquisition job.
        /// </summary>
        /// <param name="fiducialRequests">Fiducial locations to use.</param>
        /// <param name="acquiredFinishedDelegate">The delegate to be invoked after acquisition finished. </param>
        private void AcquireFiducials(List<FiducialRequest> fiducialRequests, AcquireFinishedDelegate acquiredFinishedDelegate)
        {
            this.AcquireFiducials(fiducialRequests, false, false, acquiredFinishedDelegate);
        }

        /// <summary>
        /// Starts holder fiducial acquisition job.
        /// </summary>
        /// <param name="fiducialRequests">Fiducial target locations to use.</param>
        /// <param name="noStageMove">If true, optional fiducials which cannot to be found at the current stage position will be skipped instead of asking user.</param>
        /// <param name="noParameterSet">If true, acquisition parameter set will not be changed.</param>
        /// <param name="acquiredFinishedDelegate">The delegate to be invoked after acquisition finished. </param>
        private void AcquireFiducials(
            List<FiducialRequest> fiducialRequests,
            bool noStageMove,
            bool noParameterSet,
            AcquireFinishedDelegate acquiredFinishedDelegate)
        {
            // Only one completion delegate is kept at a time, so starting another job replaces the
            // callback of the previous one.
            this.acquiredFinished = acquiredFinishedDelegate;

            // The prompt callbacks run on the job thread. They marshal onto the UI thread and
            // block, as in PromptForUser.
            HolderFiducialAcquireJob acquireJob = new HolderFiducialAcquireJob(this.Holder, fiducialRequests, noStageMove, noParameterSet, null)
            {
                PromptForUser = this.PromptForUser,
                PromptForAdjust = this.PromptForAdjust,
                AcitveFiducialRequestChanged = this.AcitveFiducialChanged
            };

            // Preempting puts this job ahead of whatever the director is running. The delegate
            // stored above is invoked by JobCompleted, on success and after an error alike.
            this.perseusApplication.AcquisitionJobDirector.PreemptJob(acquireJob);
        }

        /// <summary>
        /// Prompts user to re-exam condition of fiducial acquisition
        /// when it fails.
        /// </summary>
        /// <param name="fiducial"> The failed fiducial   .</param>
        /// <param name="infoText"> The prompt string.</param>
        private AdjustResponse PromptForUser(FiducialInfo fiducial, string infoText)
        {
            // Initiate UI handling on message queue thread
            this.Synchronize(new System.Action(delegate
            {
                this.StartFiducialPrepare(fiducial, infoText);
            }));

            // Wait for critical section to finish
            this.signalPromptFinished.WaitOne();

            return this.adjustResponse;
        }

        /// <summary>
        /// Prompts user for manual adjustment of fiducial.
        /// </summary>
        /// <param name="fiducial">The failed fiducial.</param>
        /// <param name="infoText"> The prompt string.</param>
        private AdjustResponse PromptForAdjust(FiducialInfo fiducial, string infoText)
        {
            // Initiate UI handling on message queue thread
            this.Synchronize(new System.Action(delegate
            {
                this.StartManualFiducialAdjust(fiducial, infoText);
            }));

            // Wait for critical section to finish
            this.signalPromptFinished.WaitOne();

            return this.adjustResponse;
        }

        /// <summary>
        /// Manages prompting user to pre-locate the fiducial.
        /// </summary>
        /// <param name="fiducial"> The failed fiducial.</param>
        /// <param name="infoText"> The prompt message.</param> 
        private void StartFiducialPrepare(FiducialInfo fiducial, string infoText)
        {
            // Continue is the default answer, so a prompt released by any path that leaves the
            // response unchanged makes the job carry on.
            this.adjustResponse = AdjustResponse.Continue;
            // Reset must happen before the prompt is shown, because the operator's command calls
            // Set and a Set from the previous prompt would otherwise still be pending.
            this.signalPromptFinished.Reset();

            this.ReacquireFiducialCommandEnabled = false;
            this.ReacquireFiducialCommand.RaiseCanExecuteChanged();
            this.ContinueCommandEnabled = true;
            this.ContinueCommand.RaiseCanExecuteChanged();
            // As in the adjust prompt, skipping is only offered once the holder is initialized.
            this.SkipFiducialCommandEnabled = this.Holder.Initialized;
            this.SkipFiducialCommand.RaiseCanExecuteChanged();
            this.AbortCommandEnabled = true;
            this.AbortCommand.RaiseCanExecuteChanged();
            // Acquire-failed is offered during the prompt only after an earlier job error.
            this.AcquireFailedFiducialsCommandEnabled = this.acquireJobFinishedWithException;
            this.AcquireFailedFiducialsCommand.RaiseCanExecuteChanged();

            this.mainWindowViewModel.ManualAdjustInProgress = true;
            this.OnFiducialPrompt(new HolderFiducialViewModel(this.perseusApplication, this, this.mainWindowViewModel.ViewerControlViewModel, fiducial), false, infoText);
        }

        /// <summary>
        /// Maanges user prompt for adjusting the fiducial.
        /// </summary>
        /// <param name="fiducial"> The failed fiducial.</param>
        /// <param name="infoText"> The prompt message.</param>
        private void StartManualFiducialAdjust(FiducialInfo fiducial, string infoText)
        {
            // Same default and reset as StartFiducialPrepare; both must stay ahead of the prompt
            // for the wait in PromptForAdjust to block.
            this.adjustResponse = AdjustResponse.Continue;
            this.signalPromptFinished.Reset();

            // Find fiducial
            HolderFiducialViewModel selectedFiducial = null;
            // If the fiducial is not in the Fiducials list, selectedFiducial stays null and the
            // prompt and the selection both receive null.
            for (int i = 0; i < this.Fiducials.Count; i++)
            {
                if (this.Fiducials[i].Fiducial == fiducial)
                {
                    selectedFiducial = this.Fiducials[i];
                    break;
                }
            }

            this.adjustedFiducial = selectedFiducial;
            this.SelectedFiducial = selectedFiducial;

            // Re-acquiring needs a target image; without one, only continue, skip (on an
            // initialized holder) or abort is offered.
            this.ReacquireFiducialCommandEnabled = fiducial.TargetImage != null;
            this.ReacquireFiducialCommand.RaiseCanExecuteChanged();
            // Continue is allowed when there is no target image to match, or when the fiducial is
            // already located. Otherwise UpdateFiducialState enables it once a target offset is
            // set.
            this.ContinueCommandEnabled = fiducial.TargetImage == null || fiducial.Located;
            this.ContinueCommand.RaiseCanExecuteChanged();
            // Skipping a fiducial is only offered for an initialized holder.
            this.SkipFiducialCommandEnabled = this.Holder.Initialized;
            this.SkipFiducialCommand.RaiseCanExecuteChanged();
            this.AbortCommandEnabled = true;
            this.AbortCommand.RaiseCanExecuteChanged();

            this.mainWindowViewModel.ManualAdjustInProgress = true;
            this.OnFiducialPrompt(selectedFiducial, true, infoText);
        }

        /// <summary>
        /// Resets default fiducial requests.
        /// </summary>
        private void ResetFiducialRequests()
        {
            this.fiducialRequests = new List<FiducialRequest>();
            if (this.Holder != null)
            {
                foreach (FiducialInfo fiducial in this.Holder.Fiducials)
                {
                    this.fiducialRequests.Add(new FiducialRequest(fiducial, null));
                }
            }
        }

        /// <summary>
        /// User aborted manual fiducial adjust.
        /// </summary>
        private void AbortManualFiducialAdjust()
        {
            // With no holder, nothing is released, and a job waiting in PromptForUser or
            // PromptForAdjust stays blocked.
            if (this.Holder != null)
            {
                // Reloading the local calibration drops parameter changes made during this run
                // before the job is told to abort.
                this.Holder.LoadLocalCalibration();
                this.Holder.CleanUp();
                this.FinishManualFiducialAdjust(AdjustResponse.Abort);
            }
        }

        /// <summary>
        /// Starts acquiring fiducials.
        /// </summary>
        /// <param name="failedOnly">if true, only failed fiducials will be acquired.</param>
        private void AcquireFiducials(bool failedOnly)
        {
            // A retry of failed fiducials clears the error flag; UpdateState uses that flag to
            // disable acquire-and-align.
            if (failedOnly)
            {
                this.acquireJobFinishedWithException = false;
            }

            var updatedFiducialRequests = new List<FiducialRequest>();

            // With failedOnly false every fiducial is requested. With failedOnly true only
            // fiducials not yet located are requested.
            for (int i = 0; i < this.fiducialRequests.Count; i++)
            {
                if (!failedOnly || !this.fiducialRequests[i].Fiducial.Located)
                {
                    updatedFiducialRequests.Add(this.fiducialRequests[i]);
                }
            }

            this.AcquireFiducials(updatedFiducialRequests, this.UpdateState);
        }

        /// <summary>
        /// Starts acquiring a fiducial at the current stage position.
        /// </summary>
        /// <param name="stagePoint">Current stage position.</param>
        private void AcquireFiducialHere(PointD stagePoint)
        {
            Position stageLocation = new Position();
            stageLocation.X = new Length(stagePoint.X);
            stageLocation.Y = new Length(stagePoint.Y);

            if (this.perseusApplication.ActiveMicroscopeManager != null)
            {
                // The rotation uses the current stage rotation, or its default when the position
                // has no value, so that the stored location matches the stage angle at the time it
                // was captured.
                stageLocation.R = this.perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
            }

            // The request for the selected fiducial gets the current stage position as its
            // location, and the job is started with that request alone.
            var updatedFiducialRequests = new List<FiducialRequest>(1);
            for (int i = 0; i < this.fiducialRequests.Count; i++)
            {
                // SelectedFiducial must not be null here. AcquireFiducialHereEnabled guards this
                // only when the command is bound to it.
                if (this.fiducialRequests[i].Fiducial == this.SelectedFiducial.Fiducial)
                {
                    updatedFiducialRequests.Add(this.fiducialRequests[i]);
                    this.fiducialRequests[i].Location = stageLocation;
                    this.fiducialRequests[i].Fiducial.UserLocation = stageLocation;
                    break;
                }
            }

            this.AcquireFiducials(updatedFiducialRequests, this.UpdateState);
        }

        /// <summary>
        /// Starts acquiring all fiducials, then aligns.
        /// </summary>
        private void AcquireAndAlign()
        {
            this.AcquireFiducials(this.fiducialRequests, this.AlignAction);
        }

        /// <summary>
        /// Saves fiducial locations.
        /// </summary>
        private void FinishFiducials()
        {
            foreach (FiducialInfo info in this.Holder.LocatedFiducials)
            {
                info.SaveLocation();
            }
        }

        /// <summary>
        /// Complete alignment.
        /// </summary>
        private void FinishAlign()
        {
            this.Holder.Aligned = true;
            this.AlignmentCompleted = true;

            // Changed acquisition parameters are kept only if the operator chooses Save. In both
            // cases the calibration is then reloaded from the local store.
            if (this.Holder.CalibrationSaveRequired)
            {
                IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> dialog = DialogFactoryService.CreateSimpleMessageBoxDialog(
                "Holder acquisition parameters changed",
                "Holder parameters were adjusted during alignment. Do you want to save the new parameters?",
                ButtonPreset.YesNo,
                DialogIcon.Question);

                // Single throws unless exactly one default and one cancel button exist, which the
                // YesNo preset is relied on to provide.
                dialog.Buttons.Single(button => button.IsDefault).Text = "Save parameters";
                dialog.Buttons.Single(button => button.IsCancel).Text = "Discard";

                dialog.ShowDialog();

                if (dialog.Result == Result.Yes)
                {
                    this.Holder.SaveLocalCalibration();
                }
            }

            // Reloading after a possible save makes the in-memory parameters match what is stored.
            // When the changes were discarded, this drops them.
            this.Holder.LoadLocalCalibration();

            this.EndAlignmentMode();
        }

        /// <summary>
        /// Closes the alignment mode after confirming with user.
        /// </summary>
        private void CloseAlignmentMode()
        {
            Result result = Result.Yes;
            // Confirmation is only asked when at least one fiducial location would be lost.
            if (this.Holder != null && this.Holder.LocatedFiducialsNumber > 0)
            {
                result = DialogService.ShowMessage(
                    "Holder alignment",
                    "Cancel holder alignment? Current locations will be discarded",
                    ButtonPreset.YesNo,
                    DialogIcon.Question);
            }

            if (result == Result.Yes)
            {
                this.EndAlignmentMode();
                this.OnCancelled();
            }
        }

        /// <summary>
        /// Begins alignment operation.
        /// </summary>
        internal void BeginAlignMode()
        {
            // The holder layer is write-locked for the length of alignment mode; EndAlignmentMode
            // releases the lock.
            this.SetHolderLayerLock(true);

            // Fiducials is never null, so the null check only matters through FirstOrDefault,
            // which gives null when the holder has no fiducials.
            this.SelectedFiducial = this.Fiducials?.FirstOrDefault();
            this.wasRunOnce = false;
            this.acquireJobFinishedWithException = false;

            this.mainWindowViewModel.ViewerControlViewModel.AlignmentMode = AlignmentMode.Holder;

            this.ResetFiducialRequests();
            // UpdateState runs before the prompt commands are reset. It does not touch those four
            // flags, so the order among them does not matter.
            this.UpdateState();

            this.ReacquireFiducialCommandEnabled = false;
            this.ReacquireFiducialCommand.RaiseCanExecuteChanged();
            this.ContinueCommandEnabled = false;
            this.ContinueCommand.RaiseCanExecuteChanged();
            this.SkipFiducialCommandEnabled = false;
            this.SkipFiducialCommand.RaiseCanExecuteChanged();
            this.AbortCommandEnabled = false;
            this.AbortCommand.RaiseCanExecuteChanged();
            this.HolderAlignmentMenuVisible = true;

            // The layer snapshot is taken at the start, so alignment applies to the layers present
            // when the mode began.
            this.staleDataList = new List<ILayer>();
            foreach (ILayer group in ProjectService.CurrentProject.LayerGroups)
            {
                FillStaleList(this.staleDataList, group);
            }
        }

        /// <summary>
        /// Ends alignment.
        /// </summary>
        private void EndAlignmentMode()
        {
            // CleanUp happens before Finished is raised. The lock is released last, after
            // listeners have reacted.
            this.Holder?.CleanUp();
            this.HolderAlignmentMenuVisible = false;
            this.staleDataList = null;
            this.mainWindowViewModel.ViewerControlViewModel.AlignmentMode = AlignmentMode.None;
            this.SelectedFiducial = null;

            this.OnFinished();
            this.OnPropertyChanged("AcquireFiducialHereEnabled");

            this.SetHolderLayerLock(false);
        }

        /// <summary>
        /// Acquires or releases lock on the holder layer.
        /// </summary>
        /// <param name="locklayer"> True if the layer needs to be locked. False to unlock.</param>
        private void SetHolderLayerLock(bool locklayer)
        {
            // Any existing lock is disposed first, so calling this with true twice never holds two
            // locks. The field keeps the disposed lock when unlocking.
            this.layerLock?.Dispose();

            // The non-short-circuit & evaluates both sides; the result is the same as && because
            // both operands are plain bools.
            if (this.Holder != null & locklayer)
            {
                this.layerLock = this.layerLockService[this.Holder.Guid].LockFor(LayerPermission.Write);
            }
        }

        /// <summary>
        /// Cleanup method.
        /// </summary>
        private void Cleanup()
        {
            if (this.Holder != null)
            {
                if (this.fiducialList != null)
                {
                    foreach (HolderFiducialViewModel viewModel in this.fiducialList)
                    {
                        viewModel.Dispose();
                    }
                }

                this.Holder.CleanUp();
                this.Holder = null;
            }
        }

        /// <summary>
        /// Starts align/initialize depending on the state.
        /// </summary>
        private void AlignAction()
        {
            this.UpdateState();
            // Initialized holders are aligned to and uninitialized ones are initialized. Holder
            // must be set here.
            if (this.Holder.Initialized)
            {
                this.AlignToHolder();
            }
            else
            {
                this.InitializeHolder();
            }
        }

        /// <summary>
        /// Initializes holder.
        /// </summary>
        private void InitializeHolder()
        {
            HolderLayer holder = this.Holder;
            // The local is taken before any dialog so that later steps act on the same holder.
            if (!this.SufficientFiducialsLocated)
            {
                DialogService.ShowMessage(
                    "Holder initialization failed",
                    "Holder alignment could not find enough fiducial locations. The holder cannot be aligned.",
                    ButtonPreset.Ok,
                    DialogIcon.Warning);
                return;
            }

            if (DialogService.ShowMessage(
                "Holder initialization",
                "Verify fiducial locations and correct any misplaced fiducials.\r\nInitialize the holder using the current locations?",
                ButtonPreset.YesNo,
                DialogIcon.Question) == Result.Yes)
            {
                this.FinishFiducials();

                // Fiducial locations are saved before Initialize, so the holder is initialized
                // from the locations the operator just confirmed.
                holder.Initialize();
                this.FinishAlign();
            }
        }

        /// <summary>
        /// Aligns tissue to holder.
        /// </summary>
        private void AlignToHolder()
        {
            HolderLayer holder = this.Holder;

            if (!holder.Initialized || !this.SufficientFiducialsLocated)
            {
                DialogService.ShowMessage(
                    "Holder alignment failed",
                    "Holder alignment cannot find enough fiducial locations for alignment or the holder has not been aligned.",
                    ButtonPreset.Ok,
                    DialogIcon.Warning);
                return;
            }

            // plugin api for alignment, keep the same format.
            IList<TileLayer> tissueLayers = new List<TileLayer>();
            // Only tile layers are collected here. The alignment itself is applied to the whole
            // stale list through Data.
            foreach (ILayer l in this.staleDataList)
            {
                if (l is TileLayer tileLayer)
                {
                    tissueLayers.Add(tileLayer);
                }
            }

            Result result;
            // Exactly two located fiducials on a holder that has more than two gives only a
            // 2-point alignment, so the operator is told that before confirming.
            if (holder.LocatedFiducialsNumber == 2 && holder.Fiducials.Count > 2)
            {
                result = DialogService.ShowMessage(
                    "Holder alignment",
                    "Holder alignment found enough fiducial locations for 2-point alignment. Verify fiducial locations and correct any misplaced fiducials.\r\nApply holder alignment using the current locations?",
                    ButtonPreset.YesNo,
                    DialogIcon.Question);
            }
            else
            {
                result = DialogService.ShowMessage(
                  "Holder alignment",
                  "Verify fiducial locations and correct any misplaced fiducials.\r\nApply holder alignment using the current locations?",
                  ButtonPreset.YesNo,
                  DialogIcon.Question);
            }

            // Declining, or having no microscope manager, leaves the layers and holder unchanged
            // and alignment mode open.
            if (result == Result.Yes && this.perseusApplication.ActiveMicroscopeManager != null)
            {
                IList<PointMapping> mappings = new List<PointMapping>();
                int i = 0;
                Angle microscopeTheta =
                    this.perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
                // Located fiducials map their project locations to the stage locations found at
                // the current rotation. At most 3 are used, and i gives the count for the report,
                // e.g. "Holder 3 Point Alignment".
                foreach (FiducialInfo fiducial in holder.LocatedFiducials)
                {
                    PointLength projectOrigin =
                        fiducial.GetProjectStageLocation(microscopeTheta);
                    Point foundPoint = new Point(projectOrigin.X.RawValue, projectOrigin.Y.RawValue);

                    PointLength center =
                        fiducial.GetFoundStageLocation(microscopeTheta);
                    Point actualOrigin = new Point(center.X.RawValue, center.Y.RawValue);


                    mappings.Add(new PointMapping(foundPoint, actualOrigin));
                    if (++i == 3)
                    {
                        break;
                    }
                }

                this.DataProject = ProjectService.CurrentProject;
                this.Data = this.staleDataList;
                this.ApplyAlignmentAllLayers(mappings, $"Holder {i} Point Alignment");

                // The project is marked aligned only after the transform has been applied to all
                // stale layers.
                ProjectService.CurrentProject.SetAlignedStatus();

                this.FinishFiducials();
                this.FinishAlign();
            }
        }

        /// <summary>
        /// Sets the expect stage location for the selected fiducial.
        /// </summary>
        /// <param name="stagePoint">Current stage position.</param>
        private void PlaceFiducialHere(PointD stagePoint)
        {
            if (this.SelectedFiducial != null)
            {
                Position stageLocation = new Position();
                stageLocation.X = new Length(stagePoint.X);
                stageLocation.Y = new Length(stagePoint.Y);

                if (this.perseusApplication.ActiveMicroscopeManager != null)
                {
                    stageLocation.R = this.perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
                }

                this.SelectedFiducial.Fiducial.UserLocation = stageLocation;
                this.SelectedFiducial.Fiducial.IsLocationExpected = true;
            }
        }

        /// <summary>
        /// Raises the finished event.
        /// </summary>
        private void OnFinished()
        {
            this.Finished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the cancelled event.
        /// </summary>
        private void OnCancelled()
        {
            this.Cancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called for the purpose of disposing this class instance. 
        /// </summary>
        /// <param name="disposing"> True if objects should be disposed.</param>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (this.holder != null)
                {
                    this.holder.LocalOffsetChanged -= this.holder_LocalOffsetChanged;
                }

                var jobDirector = this.perseusApplication.AcquisitionJobDirector;
                jobDirector.JobStarted -= this.JobDirector_JobStarted;
                jobDirector.JobCompleted -= this.JobDirector_JobCompleted;
                jobDirector.Error -= this.JobDirector_Error;
                jobDirector.StateChanged -= this.JobDirector_StateChanged;

                if (this.perseusApplication.ActiveMicroscopeManager != null)
                {
                    this.perseusApplication.ActiveMicroscopeManager.IsConnectedChanged -= this.ActiveMicroscopeManager_IsConnectedChanged;
                }

                // The event is disposed last. A job thread still waiting on it would never be
                // released after disposal.
                this.signalPromptFinished?.Dispose();
            }

            base.OnDispose(disposing);
        }
    }
}
