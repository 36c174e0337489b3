/*
 * Drives a five-step layer alignment wizard: choose the layers to align, choose reference layers,
 * multi-point alignment, interactive drag alignment and fine alignment, each step backed by an
 * injected view model. The current step is tracked by reference against the five step objects. On
 * each transition, MoveNext and MovePrevious end the active view model's work before beginning its
 * neighbour's, handing LayersToAlign and LayersToAlignTo from one view model to the next. The
 * layers to align are locked through the layer lock service from when reference selection is left
 * until the user goes back to it or the workflow ends. PointAlignmentApplied and
 * DragAlignmentApplied record which earlier steps were committed, so cancelling can roll them back
 * newest first.
 */
namespace Maps.UI.Workflows.Workflows
{
    using Maps.Common.Services;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.Interfaces.Workflow;
    using Maps.Plugins.Services;
    using Maps.UI.Workflows.Interfaces;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;
    using Rendario.Types;
    using Properties;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using ILayer = Rendario.Applications.Perseus.Project.ILayer;
    using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
    using Log = Maps.UI.Properties.Log;

    /// <summary>
    /// Transitions compare CurrentStep with the five step fields by reference, so CurrentStep must
    /// be one of those instances or null. With any other non-null value, MoveNext and MovePrevious
    /// match no branch and do nothing.
    /// </summary>
    internal sealed class LayerAlignmentWorkflow : ILayerAlignmentWorkflow
    {
        /// <summary>
        /// Services are resolved from the MapsServices locator once per instance, because field
        /// initializers run before the constructor body.
        /// </summary>
        private readonly IDialogService dialogService = MapsServices.GetService<IDialogService>();
        private readonly IProjectService projectManager = MapsServices.GetService<IProjectService>();
        private readonly ILayerLockService layerLockService = MapsServices.GetService<ILayerLockService>();
        private readonly IWorkflowService workflowService = MapsServices.GetService<IWorkflowService>();
        private readonly IWorkflowStep selectLayersStep;
        private readonly IWorkflowStep selectLayersToAlignToStep;
        private readonly IWorkflowStep pointAlignmentStep;
        private readonly IWorkflowStep dragAlignmentStep;
        private readonly IWorkflowStep fineAlignmentStep;

        private readonly ISelectionLayerStep selectLayersViewModel;
        private readonly ISelectionLayerStep selectLayersToAlignToViewModel;
        private readonly ICoarseAlignmentStep pointAlignmentViewModel;
        private readonly IDragAlignmentStep dragAlignmentViewModel;
        private readonly IFineAlignmentStep fineAlignmentViewModel;
        private readonly IViewer viewer;

        /// <summary>
        /// Null until a StartWorkflow overload sets a step. While it is null, MoveNext and
        /// MovePrevious throw internally and report the error, and NextStepAvailable returns false.
        /// </summary>
        private IWorkflowStep currentStep;

        /// <summary>
        /// Filled either from the GUIDs given to StartWorkflow or from the first selection step.
        /// This is the set passed to every alignment view model and the set that gets locked.
        /// </summary>
        internal IList<ILayer> LayersToAlign { get; private set; } = new List<ILayer>();

        /// <summary>
        /// Reference layers chosen in the second step. They are kept across back-and-forth moves so
        /// that step can restore its earlier selection, and the list stays empty when a run starts
        /// past that step.
        /// </summary>
        internal IList<ILayer> LayersToAlignTo { get; private set; } = new List<ILayer>();

        /// <summary>
        /// Maps each locked layer's GUID to the handle returned by Lock(). Disposing the handle is
        /// how UnlockLockedLayers releases each entry.
        /// </summary>
        internal Dictionary<Guid, IDisposable> LayerLocks { get; } = new Dictionary<Guid, IDisposable>();

        /// <summary>
        /// Set when multi-point alignment is ended with its result kept, on the move to drag
        /// alignment. Cancelling from a later step then asks the point view model to return from
        /// fine and end with cancellation.
        /// </summary>
        internal bool PointAlignmentApplied { get; set; }

        /// <summary>
        /// Set when drag alignment is ended with its result kept, on the move to fine alignment.
        /// Cancelling from the fine step then also ends drag alignment with cancellation.
        /// </summary>
        internal bool DragAlignmentApplied { get; set; }

        /// <summary>
        /// Constant true here; it is passed as the transformation flag when a cancel rolls the
        /// point alignment back.
        /// </summary>
        private bool AlignmentUseTransformation => true;

        public Guid Id { get; } = new Guid("0E86BBD7-A4A0-45F0-81EA-C5B7244192FB");

        public event EventHandler<StepChangedEventArgs> CurrentStepChanged;

        public event EventHandler WorkflowFinished;

        public LayerAlignmentWorkflow(
            ISelectionLayerStep selectLayersViewModel,
            ISelectionLayerStep selectLayersToAlignToViewModel,
            ICoarseAlignmentStep pointAlignmentViewModel,
            IDragAlignmentStep dragAlignmentViewModel,
            IFineAlignmentStep fineAlignmentViewModel,
            IViewer viewer)
        {
            this.selectLayersStep = new BaseWorkflowStep(Resources.LayerAlignmentWorkflow_LayerAlignmentWorkflow_Select_Layers);
            this.selectLayersToAlignToStep = new BaseWorkflowStep(Resources.LayerAlignmentWorkflow_LayerAlignmentWorkflow_Select_Layers_to_align_to);
            this.pointAlignmentStep = new BaseWorkflowStep("Multi-Point Alignment");
            this.dragAlignmentStep = new BaseWorkflowStep("Interactive Alignment");
            this.fineAlignmentStep = new BaseWorkflowStep("Fine Alignment");

            // The array gives the order the wizard presents. The navigation logic relies on the
            // individual step fields, not on positions in this array.
            this.Steps = new[] { this.selectLayersStep, this.selectLayersToAlignToStep, this.pointAlignmentStep, this.dragAlignmentStep, this.fineAlignmentStep };
            this.selectLayersViewModel = selectLayersViewModel;
            this.selectLayersToAlignToViewModel = selectLayersToAlignToViewModel;
            this.pointAlignmentViewModel = pointAlignmentViewModel;
            this.dragAlignmentViewModel = dragAlignmentViewModel;
            this.fineAlignmentViewModel = fineAlignmentViewModel;
            this.viewer = viewer;
        }

        #region IWorkflow Members

        public string NameUid => "AlignmentWizard.Workflow.Name";

        public string DescriptionUid => "AlignmentWizard.Workflow.Description";

        public Guid PluginGuid => Guid.Empty;

        public IEnumerable<IWorkflowStep> Steps { get; }

        public IWorkflowStep CurrentStep
        {
            get
            {
                return this.currentStep;
            }

            set
            {
                this.currentStep = value;

                // Only the multi-point step asks for the large panel; every other value, including
                // null, requests the normal size.
                var size = ReferenceEquals(this.currentStep, this.pointAlignmentStep) ? RequestedWorkflowPanelSize.Large : RequestedWorkflowPanelSize.Normal;

                this.workflowService.ChangePanelSize(size);

                // Every assignment raises CurrentStepChanged with an undefined direction, even if
                // the value did not change, so each transition made through this setter is
                // announced.
                this.OnCurrentStepChanged(WorkflowStepDirection.Undefined);
            }
        }

        public bool CanStartWorkflow => true;

        public string CantStartWorkflowReason
        {
            get
            {
                return string.Empty;
            }
        }

        public void StartWorkflow()
        {
            // An empty GUID list makes the run start at layer selection. The other three arguments
            // are then unused.
            this.StartWorkflow(new List<Guid>(), false, null, 1);
        }

        public void StartWorkflow(IList<Guid> guids, bool justFineAlignment, List<KeyValuePair<Point, Point>> points, int numPoints)
        {
            if (guids == null)
            {
                throw new ArgumentNullException(nameof(guids));
            }

            // Clears both layer lists and the point flag, so a new run offers no reference
            // selection from an earlier run.
            this.ResetInternalData();

            if (guids.Count == 0)
            {
                this.CurrentStep = this.selectLayersStep;
                this.selectLayersViewModel.RefreshLayers();
            }
            else
            {
                // GUIDs the current project cannot resolve are dropped, so the list may be shorter
                // than guids, or empty.
                this.LayersToAlign = this.FindLayers(guids.ToList());

                if (justFineAlignment)
                {
                    // Layers are locked here because the workflow skips the selection steps. On
                    // the normal path they are locked when leaving reference selection.
                    this.LockLayersToAlign();
                    this.CurrentStep = this.pointAlignmentStep;

                    // Each point pair becomes one PointMapping. When points is null, the view
                    // model receives null mappings.
                    IList<PointMapping> mappings = points != null ? points.Select(pair => new PointMapping(pair)).ToList() : null;
                    this.pointAlignmentViewModel.BeginAlignment(this.LayersToAlign, numPoints, mappings, false, true, false, this.LayersToAlignTo);
                    // Two moves forward from multi-point alignment. The first ends point alignment
                    // with its result kept, sets PointAlignmentApplied and starts drag alignment.
                    // The second ends drag alignment, sets DragAlignmentApplied and begins fine
                    // alignment, where the run comes to rest.
                    this.MoveNext();
                    this.MoveNext();
                }
                else
                {
                    // If any layer is owned by the plugin checked in ContainsTemData, the run
                    // opens reference selection first. The layers are locked only when MoveNext
                    // leaves that step.
                    if (ContainsTemData(this.LayersToAlign))
                    {
                        this.CurrentStep = this.selectLayersToAlignToStep;
                        this.selectLayersToAlignToViewModel.RefreshLayers();
                        this.selectLayersToAlignToViewModel.SetPreviousSelectedLayers(this.LayersToAlignTo);
                    }
                    else
                    {
                        // Otherwise reference selection is skipped. The layers are locked now, and
                        // point alignment begins with LayersToAlignTo still empty from the reset.
                        this.LockLayersToAlign();

                        this.CurrentStep = this.pointAlignmentStep;

                        IList<PointMapping> mappings = points != null ? points.Select(pair => new PointMapping(pair)).ToList() : null;

                        this.pointAlignmentViewModel.BeginAlignment(this.LayersToAlign, numPoints, mappings, false, true, false, this.LayersToAlignTo);
                    }
                }
            }
        }

        private static bool ContainsTemData(IEnumerable<ILayer> toAlign)
        {
            var temPluginGuid = new Guid("{9228DB87-59FE-48DB-819E-AF92F59751F5}");
            // Layers that do not implement IPluginOwned compare as null and never match; an empty
            // input returns false.
            return toAlign.Any(l => (l as IPluginOwned)?.PluginGuid == temPluginGuid);
        }

        /// <summary>
        /// Without cancellation only the locks are released. With cancellation the active step is
        /// undone and each committed earlier step is rolled back, newest first.
        /// </summary>
        public void EndWorkflow(bool cancelled = false)
        {
            if (cancelled)
            {
                if (ReferenceEquals(this.CurrentStep, this.selectLayersStep))
                {
                    this.selectLayersViewModel.EndSelection();
                }

                if (ReferenceEquals(this.CurrentStep, this.selectLayersToAlignToStep))
                {
                    this.selectLayersToAlignToViewModel.EndSelection();
                }

                if (ReferenceEquals(this.CurrentStep, this.pointAlignmentStep))
                {
                    this.pointAlignmentViewModel.EndAlignment(true);
                }

                if (ReferenceEquals(this.CurrentStep, this.dragAlignmentStep))
                {
                    this.dragAlignmentViewModel.EndDragAlignment(true);

                    // Point alignment was committed on entering this step, so it is reopened
                    // through ReturnFromFine and then ended with cancellation to discard it.
                    if (this.PointAlignmentApplied)
                    {
                        this.pointAlignmentViewModel.ReturnFromFine(this.LayersToAlign, true, this.AlignmentUseTransformation);
                        this.pointAlignmentViewModel.EndAlignment(true);
                    }
                }

                if (ReferenceEquals(this.CurrentStep, this.fineAlignmentStep))
                {
                    this.fineAlignmentViewModel.CancelFineAlignment();

                    // From the fine step, rollback runs drag first and then point, the reverse of
                    // the order in which MoveNext applied them.
                    if (this.DragAlignmentApplied)
                    {
                        this.dragAlignmentViewModel.EndDragAlignment(true);
                    }

                    if (this.PointAlignmentApplied)
                    {
                        this.pointAlignmentViewModel.ReturnFromFine(this.LayersToAlign, true, this.AlignmentUseTransformation);
                        this.pointAlignmentViewModel.EndAlignment(true);
                    }
                }
            }

            // Runs whether or not the run was cancelled, so locks taken by LockLayersToAlign are
            // released when the workflow ends.
            this.UnlockLockedLayers();
        }

        public void MoveNext()
        {
            // Any exception, including the not-started error below, is shown to the user and
            // logged instead of reaching the caller. Because CurrentStep is assigned before the
            // view model calls, a failed transition can leave it already changed.
            try
            {
                if (this.CurrentStep == null)
                {
                    throw new InvalidOperationException("Impossible to move alignment workflow to the next step. The workflow is not started.");
                }

                if (ReferenceEquals(this.CurrentStep, this.selectLayersStep))
                {
                    // The selection is read before EndSelection closes the step. An empty
                    // selection keeps the wizard on this step and shows a message.
                    var selectedLayers = this.selectLayersViewModel.GetSelectedLayersForAlignment(AlignmentType.OnePoint);
                    this.selectLayersViewModel.EndSelection();

                    if (selectedLayers.Any())
                    {
                        this.CurrentStep = this.selectLayersToAlignToStep;
                        this.LayersToAlign = selectedLayers;
                        this.selectLayersToAlignToViewModel.RefreshLayers();
                        this.selectLayersToAlignToViewModel.SetPreviousSelectedLayers(this.LayersToAlignTo);
                    }
                    else
                    {
                        this.dialogService.ShowMessage("Information", "Select layer(s) to perform alignment", MessageDialog.ButtonPreset.None, MessageDialog.DialogIcon.Information);
                    }
                }
                else if (ReferenceEquals(this.CurrentStep, this.selectLayersToAlignToStep))
                {
                    // Locks are taken before the reference selection is read. Dictionary.Add
                    // throws if a GUID is already in LayerLocks, so the locks must have been
                    // released (as MovePrevious does) before this step is left again.
                    this.LockLayersToAlign();
                    this.CurrentStep = this.pointAlignmentStep;
                    this.LayersToAlignTo = this.selectLayersToAlignToViewModel.GetSelectedLayersForAlignment(AlignmentType.OnePoint);
                    this.selectLayersToAlignToViewModel.EndSelection();
                    // Starts a one-point alignment with no preset mappings, then centres the
                    // viewer on the reference layers.
                    this.pointAlignmentViewModel.BeginAlignment(this.LayersToAlign, 1, null, false, true, false, this.LayersToAlignTo);
                    this.viewer.CenterOnLayersAndAlignmentPoints(this.LayersToAlignTo);
                }
                else if (ReferenceEquals(this.CurrentStep, this.pointAlignmentStep))
                {
                    this.CurrentStep = this.dragAlignmentStep;
                    // EndAlignment(false) keeps the point result, and the flag records it for a
                    // later rollback.
                    this.pointAlignmentViewModel.EndAlignment(false);
                    this.PointAlignmentApplied = true;
                    this.dragAlignmentViewModel.BeginDragAlignment(this.LayersToAlign, true);
                }
                else if (ReferenceEquals(this.CurrentStep, this.dragAlignmentStep))
                {
                    this.CurrentStep = this.fineAlignmentStep;
                    this.dragAlignmentViewModel.EndDragAlignment(false);
                    this.DragAlignmentApplied = true;
                    // Fine alignment starts with zero X and Y offsets.
                    this.fineAlignmentViewModel.BeginFineAlignment(this.LayersToAlign, true, true, 0.0, 0.0);
                }
                else if (ReferenceEquals(this.CurrentStep, this.fineAlignmentStep))
                {
                    // The last step commits fine alignment and raises WorkflowFinished.
                    // CurrentStep stays on the fine step, and releasing the locks is left to
                    // EndWorkflow.
                    this.fineAlignmentViewModel.CompleteFineAlignment();
                    this.Finished();
                }
            }
            catch (Exception e)
            {
                const string message = "Failed to move alignment workflow to the next step.";
                this.dialogService.ShowUnexpectedError(message, e, true);
                Log.Error(message, e);
            }
        }

        /// <summary>
        /// True from the first step onward. It does not check the current step's input; for
        /// example, an empty layer selection is only rejected inside MoveNext.
        /// </summary>
        public bool NextStepAvailable()
        {
            return this.CurrentStep != null;
        }

        public void MovePrevious()
        {
            try
            {
                if (this.CurrentStep == null)
                {
                    throw new InvalidOperationException("Impossible to move alignment workflow to the previous step. The workflow is either not started or already at the first step.");
                }

                if (ReferenceEquals(this.CurrentStep, this.selectLayersToAlignToStep))
                {
                    this.CurrentStep = this.selectLayersStep;
                    // The reference selection is saved before its step ends so that moving forward
                    // again can restore it. The first step is then reopened with LayersToAlign
                    // preselected.
                    this.LayersToAlignTo = this.selectLayersToAlignToViewModel.GetSelectedLayersForAlignment(AlignmentType.OnePoint);
                    this.selectLayersToAlignToViewModel.EndSelection();
                    this.selectLayersViewModel.RefreshLayers();
                    this.selectLayersViewModel.SetPreviousSelectedLayers(this.LayersToAlign);
                }
                else if (ReferenceEquals(this.CurrentStep, this.pointAlignmentStep))
                {
                    this.CurrentStep = this.selectLayersToAlignToStep;
                    this.pointAlignmentViewModel.EndAlignment(true);
                    // Locks are released because going back reopens reference selection. Moving
                    // forward from that step locks them again.
                    this.UnlockLockedLayers();
                    this.selectLayersToAlignToViewModel.RefreshLayers();
                    this.selectLayersToAlignToViewModel.SetPreviousSelectedLayers(this.LayersToAlignTo);
                }
                else if (ReferenceEquals(this.CurrentStep, this.dragAlignmentStep))
                {
                    this.CurrentStep = this.pointAlignmentStep;
                    this.dragAlignmentViewModel.EndDragAlignment(true);
                    // Point alignment is reopened from its committed state and the flag cleared. A
                    // later cancel at the point step then only ends the alignment instead of also
                    // returning from fine.
                    this.pointAlignmentViewModel.ReturnFromFine(this.LayersToAlign, false, true);
                    this.PointAlignmentApplied = false;
                }
                else if (ReferenceEquals(this.CurrentStep, this.fineAlignmentStep))
                {
                    this.CurrentStep = this.dragAlignmentStep;
                    this.fineAlignmentViewModel.CancelFineAlignment();
                    // Drag alignment is reopened through its own ReturnFromFine and its flag
                    // cleared. PointAlignmentApplied stays set because point alignment is still
                    // committed.
                    this.dragAlignmentViewModel.ReturnFromFine(this.LayersToAlign, false, true);
                    this.DragAlignmentApplied = false;
                }
            }
            catch (Exception e)
            {
                const string message = "Failed to move alignment workflow to the previous step.";
                this.dialogService.ShowUnexpectedError(message, e, true);
                Log.Error(message, e);
            }
        }

        /// <summary>
        /// Only the layer selection step and a workflow that has not started have no previous step.
        /// </summary>
        public bool PreviousStepAvailable()
        {
            return
                ReferenceEquals(this.CurrentStep, this.pointAlignmentStep) ||
                ReferenceEquals(this.CurrentStep, this.selectLayersToAlignToStep) ||
                ReferenceEquals(this.CurrentStep, this.dragAlignmentStep) ||
                ReferenceEquals(this.CurrentStep, this.fineAlignmentStep);
        }

        /// <summary>
        /// Dragging is allowed only during fine alignment, and only for a layer that resolves in
        /// the current project and is in LayersToAlign.
        /// </summary>
        public bool CanDragLayer(Guid layerGuid)
        {
            if (!ReferenceEquals(this.CurrentStep, this.fineAlignmentStep))
            {
                return false;
            }

            var layer = this.FindProjectLayer(layerGuid);
            return layer != null && this.LayersToAlign.Contains(layer);
        }

        /// <summary>
        /// Outside fine alignment the vector is ignored. Inside it, X and Y pass through unchanged;
        /// for example, a vector of (5, -3) becomes PointD(5, -3).
        /// </summary>
        public void DragAlignLayers(Point moveVector)
        {
            if (ReferenceEquals(this.CurrentStep, this.fineAlignmentStep))
            {
                this.fineAlignmentViewModel.Move(new PointD(moveVector.X, moveVector.Y));
            }
        }

        #endregion

        #region Methods

        private void OnCurrentStepChanged(WorkflowStepDirection direction)
        {
            this.CurrentStepChanged?.Invoke(this, new StepChangedEventArgs(direction));
        }

        private void OnWorkflowFinished()
        {
            this.WorkflowFinished?.Invoke(this, EventArgs.Empty);
        }

        private List<ILayer> FindLayers(IEnumerable<Guid> guids)
        {
            List<ILayer> projectLayers = new List<ILayer>();
            foreach (var layerGuid in guids)
            {
                var projectLayer = this.FindProjectLayer(layerGuid);
                if (projectLayer != null)
                {
                    projectLayers.Add(projectLayer);
                }
            }

            return projectLayers;
        }

        /// <summary>
        /// Resolves against whichever project is current at call time and returns null for an
        /// unknown GUID, which both callers check.
        /// </summary>
        private ILayer FindProjectLayer(Guid guid)
        {
            return this.projectManager.CurrentProject.FindLayer(guid);
        }

        private void ResetInternalData()
        {
            this.LayersToAlign.Clear();
            this.LayersToAlignTo.Clear();
            this.PointAlignmentApplied = false;
        }

        private void LockLayersToAlign()
        {
            foreach (var layer in this.LayersToAlign)
            {
                // Each layer gets its own lock handle keyed by its GUID. A GUID listed twice in
                // LayersToAlign would make Add throw on the second entry.
                this.LayerLocks.Add(layer.Guid, this.layerLockService[layer.Guid].Lock());
            }
        }

        private void UnlockLockedLayers()
        {
            foreach (var disposableLock in this.LayerLocks)
            {
                disposableLock.Value.Dispose();
            }

            // Clearing after disposal lets LockLayersToAlign add the same GUIDs again on the next
            // forward move.
            this.LayerLocks.Clear();
        }

        private void Finished()
        {
            this.OnWorkflowFinished();
        }

        #endregion
    }
}
