using System;
using System.Collections.Generic;
using System.Windows;

using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;

using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.UI.Workflows.Workflows
{
	/// <summary>
	/// Workflow for initialization of aligned project according to initial points.
	/// </summary>
	public class GlobalAlignmentWorkflow : IGlobalAlignmentWorkflow
	{
        protected readonly ICoarseAlignmentStep pointAlignment;
        protected readonly IDragAlignmentStep dragAlignment;
        protected readonly IFineAlignmentStep fineAlignment;

        private static readonly Guid workflowId = new Guid("7AE66EC5-859C-49A4-83E6-6D6B76DAF9FA");

        #region Steps

        /// <summary>
        /// Layer alignment step UI.
        /// </summary>
        private readonly IWorkflowStep layerAlignmentStep;
        /// <summary>
        /// Drag alignment step UI.
        /// </summary>
        private readonly IWorkflowStep dragAlignmentStep;
        /// <summary>
        /// Fine alignment step UI.
        /// </summary>
        private readonly IWorkflowStep fineAlignmentStep;

        #endregion

        /// <summary>
        /// List of layers the workflow should align.
        /// </summary>
        public IList<ILayer> layersToAlign;

        /// <summary>
        /// True if the point alignment has been sucessfully applied
        /// </summary>
        private bool pointAlignmentApplied;

        /// <summary>
        /// True if the drag alignment has been sucessfully applied
        /// </summary>
        private bool dragAlignmentApplied;

        /// <summary>
        /// Dialog service instance
        /// </summary>
        private IDialogService dialogService { get { return MapsServices.GetService<IDialogService>(); } }
        /// <summary>
        /// Workflow service instance
        /// </summary>
        private IWorkflowService workflowService { get { return MapsServices.GetService<IWorkflowService>(); } }
        /// <summary>
        /// Project service instance
        /// </summary>
        private IProjectService projectService { get { return MapsServices.GetService<IProjectService>(); } }
        /// <summary>
        /// Layer lock service instance
        /// </summary>
        private ILayerLockService layerLockService { get { return MapsServices.GetService<ILayerLockService>(); } }

        /// <summary>
        /// List of layer locks held during the workflow.
        /// </summary>
        public IList<IDisposable> layerLocks = new List<IDisposable>();

		/// <summary>
		/// Workflow constructor.
		/// </summary>
		/// <param name="layerAlignmentStep">Layer alignment step UI.</param>
		/// <param name="dragAlignmentStep">Drag alignment step UI.</param>
		/// <param name="fineAlignmentStep">Fine alignment step UI.</param>
		/// 
		/// <param name="pointAlignment">Layer alignment step implementation.</param>
		/// <param name="dragAlignment">Drag alignment step implementation.</param>
		/// <param name="fineAlignment">Fine alignment step implementation.</param>
		public GlobalAlignmentWorkflow(
			IWorkflowStep layerAlignmentStep,
			IWorkflowStep dragAlignmentStep,
			IWorkflowStep fineAlignmentStep,
			ICoarseAlignmentStep pointAlignment,
			IDragAlignmentStep dragAlignment,
            IFineAlignmentStep fineAlignment)
		{
            this.pointAlignment = pointAlignment;
            this.dragAlignment = dragAlignment;
            this.fineAlignment = fineAlignment;
            this.layerAlignmentStep = layerAlignmentStep;
            this.dragAlignmentStep = dragAlignmentStep;
            this.fineAlignmentStep = fineAlignmentStep;

			Steps = new List<IWorkflowStep>(
				new IWorkflowStep[]
				{
					layerAlignmentStep, dragAlignmentStep, fineAlignmentStep
				});
		}

		#region IWorkflow Members

		/// <summary>
		/// Gets global alignment workflow ID.
		/// </summary>
		public Guid Id
		{
			get { return workflowId; }
		}

		/// <summary>
		/// Name UID.
		/// </summary>
		public string NameUid
		{
			get { return "GlobalAlignmentWizard.Workflow.Name"; }
		}

		/// <summary>
		/// Description UID.
		/// </summary>
		public string DescriptionUid
		{
			get { return "GlobalAlignmentWizard.Workflow.Description"; }
		}

		/// <summary>
		/// Plugin GUID.
		/// </summary>
		public Guid PluginGuid
		{
			get { return Guid.Empty; }
		}

		/// <summary>
		/// Whether the global alignment can start.
		/// </summary>
		public bool CanStartWorkflow
		{
			get { return true; }
		}

		/// <summary>
		/// If cannot start workflow this property can explain the reason.
		/// </summary>
		public string CantStartWorkflowReason
		{
			get { return string.Empty; }
		}

		/// <summary>
		/// Alignment workflow steps.
		/// </summary>
		public IEnumerable<IWorkflowStep> Steps { get; protected set; }

		/// <summary>
		/// Current workflow step.
		/// </summary>
		public IWorkflowStep CurrentStep { get; set; }

		/// <summary>
		/// Event fired when the current workflow step is changed.
		/// </summary>
		public event EventHandler<StepChangedEventArgs> CurrentStepChanged;

		/// <summary>
		/// Event fired when the workflow is finished.
		/// </summary>
		public event EventHandler WorkflowFinished;

		/// <summary>
		/// Starts the workflow.
		/// </summary>
		public void StartWorkflow()
		{
            StartWorkflow(null, 2);
		}
        /// <summary>
        /// Starts the workflow with specified number points.
        /// </summary>
        /// <param name="points">List of starting points. May be null</param>
        /// <param name="numPoints">number of points to use for alignment</param>
        public void StartWorkflow(List<KeyValuePair<Point, Point>> points, int numPoints)
        {
            // Only one, two or three point pairs are accepted; zero or a negative count is
            // rejected before any state changes, so no layers are locked on a bad call.
            if (numPoints <= 0 || numPoints > 3)
                throw new ArgumentException($"Global alignment started with unsupported number of points ({numPoints}). Only 1, 2, and 3 point supported.");

            // Both flags are reset on every start, so cancelling a new run never undoes alignments
            // recorded by an earlier run.
            pointAlignmentApplied = false;
            dragAlignmentApplied = false;
            IList<PointMapping> pointMapping = null;
            // A null list leaves pointMapping null, which is passed on to BeginAlignment instead
            // of an empty list.
            if (points != null)
            {
                pointMapping = new List<PointMapping>();
                foreach (var p in points)
                    pointMapping.Add(new PointMapping(p));
            }

            this.layersToAlign = new List<ILayer>();

            foreach (var layer in projectService.CurrentProject.AllLayers<ILayer>())
			{
				// Layer groups are skipped, so only leaf layers are aligned and locked.
				if (layer is LayerGroup)
					continue;

				this.layersToAlign.Add(layer);
			}

            // Locks are taken before the first step begins, and EndWorkflow always releases them,
            // whether cancelled or not.
            LockLayersToAlign();

            StartWithGlobalAlignmentStep(numPoints, pointMapping);
        }
		/// <summary>
		/// Ends the workflow.
		/// </summary>
		/// <param name="cancelled">Whether the workflow was cancelled.</param>
		public void EndWorkflow(bool cancelled = false)
		{
            // First - try to revert all changes done by the workflow so far.
            if (cancelled)
            {
                // Cancel undoes only what was applied: on the first step only the point alignment
                // is open, and nothing has been published yet.
                if (CurrentStep == layerAlignmentStep)
                {
                    // Turn off visual mapping units
                    pointAlignment.EndAlignment(true);
                }
                else if (CurrentStep == dragAlignmentStep)
                {
                    // On the drag step the drag alignment is closed first, then the published
                    // point alignment is reverted, in reverse order of applying.
                    dragAlignment.EndDragAlignment(true);
                    if (this.pointAlignmentApplied)
                    {
                        pointAlignment.ReturnFromFine(this.layersToAlign, true, true);
                        pointAlignment.EndAlignment(true);
                    }
                }
                else
                {
                    // This must be cancelled in the reverse order of applying alignments.
                    fineAlignment.CancelFineAlignment();
                    // The flags guard each undo, so a step that was stepped back out of (flag
                    // cleared) is not reverted twice.
                    if (this.dragAlignmentApplied)
                    {
                        dragAlignment.EndDragAlignment(true);
                    }
                    if (this.pointAlignmentApplied)
                    {
                        pointAlignment.ReturnFromFine(this.layersToAlign, true, true);
                        pointAlignment.EndAlignment(true);
                    }
                }
            }

			// Runs on both normal and cancelled end, so layers never stay locked after the
			// workflow ends.
			UnlockLockedLayers();
		}

		/// <summary>
		/// Returns whether next step is available.
		/// </summary>
		public bool NextStepAvailable()
		{
            // Yes.. the workflow always allows next step.
			return CurrentStep == layerAlignmentStep
                || CurrentStep == dragAlignmentStep
                || CurrentStep == fineAlignmentStep;
        }

		/// <summary>
		/// Returns whether previous step is available.
		/// </summary>
		public bool PreviousStepAvailable()
		{
            return CurrentStep == dragAlignmentStep 
                || CurrentStep == fineAlignmentStep;
        }

        /// <summary>
        /// Move the workflow to next available step.
        /// </summary>
        public void MoveNext()
        {
            // Failures are logged and shown to the user instead of being rethrown, so the step
            // stays where it was if the throw comes before SetCurrentStep.
            try
            {
                if (!NextStepAvailable())
                    throw new InvalidOperationException(
                        "Impossible to move alignment workflow to the next step." +
                        " The workflow may not be started.");

                // The fine step is the last one, so Next there completes the workflow instead of
                // changing step.
                if (CurrentStep == fineAlignmentStep)
                {
                    MoveNextToFinish();
                }
                else
                {
                    MoveToNextAlignmentStep();
                }
            }
            catch (Exception error)
            {
                String message = "Failed to move alignment workflow to the next step.";
                Log.Error(message, error);
                dialogService.ShowUnexpectedError(message, error);
            }
        }

        /// <summary>
        /// Move the workflow to previous step.
        /// </summary>
        public void MovePrevious()
        {
            try
            {
                if (!PreviousStepAvailable())
                    throw new InvalidOperationException(
                        "Impossible to move alignment workflow to the previous step." +
                        " The workflow may not be started.");

                MoveToPreviousAlignmentStep();
            }
            catch (Exception error)
            {
                String message = "Failed to move alignment workflow to the previous step.";
                Log.Error(message, error);
                dialogService.ShowUnexpectedError(message, error);
            }
        }
        #endregion

        private void MoveNextToFinish()
		{
            fineAlignment.CompleteFineAlignment();

			OnWorkflowFinished();
		}
        private void MoveToNextAlignmentStep()
        {
            // The step is changed before the drag alignment is published, so listeners see the
            // fine step even if a later call throws.
            if (CurrentStep == dragAlignmentStep)
            {
                // Finishing Drag Alignment and Going on to Fine Alignment
                SetCurrentStep(fineAlignmentStep, WorkflowStepDirection.Forward);

                // Publish drag alignment and remove mapping marks
                this.dragAlignment.EndDragAlignment(false);
                // Set only after EndDragAlignment(false) returns, so a cancel undoes the drag only
                // once it was actually applied.
                this.dragAlignmentApplied = true;

                // Start Fine Alignment
                this.fineAlignment.BeginFineAlignment(
                    this.layersToAlign,
                    true,
                    true,
                    0,
                    0);
            }
            else
            {
                // Finishing initial One-, Bi- or Three-Point Alignment and Going on to Drag Alignment
                SetCurrentStep(dragAlignmentStep, WorkflowStepDirection.Forward);

                // Finish point alignment and remove mapping marks
                this.pointAlignment.EndAlignment(false);
                // Set only after EndAlignment(false) returns, so a cancel reverts the point
                // alignment only once it was published.
                this.pointAlignmentApplied = true;

                // Start Drag Alignment
                this.dragAlignment.BeginDragAlignment(this.layersToAlign, true);
            }
            // The drag and fine steps both use the large panel; the point step uses the small one.
            this.workflowService.ChangePanelSize(RequestedWorkflowPanelSize.Large);
        }

        private void MoveToPreviousAlignmentStep()
        {
            if (CurrentStep == dragAlignmentStep)
            {
                // Canceling Drag Alignment and Going on to Point/Layer Alignment
                SetCurrentStep(layerAlignmentStep, WorkflowStepDirection.Back);

                this.dragAlignment.EndDragAlignment(true);
                // Reverts the point alignment so the layers go back to their pre-alignment state
                // before the point step reopens.
                this.pointAlignment.ReturnFromFine(this.layersToAlign, !true, true);
                // Cleared so a later cancel on the first step does not revert the point alignment
                // again.
                this.pointAlignmentApplied = false;
            }
            else
            {
                // Canceling Fine Alignment and Going on to Drag Alignment
                SetCurrentStep(dragAlignmentStep, WorkflowStepDirection.Back);

                // Fine alignment is cancelled first, then the drag state is restored, in reverse
                // order of applying.
                this.fineAlignment.CancelFineAlignment();

                this.dragAlignment.ReturnFromFine(this.layersToAlign, !true, true);
                // Cleared so a cancel after stepping back does not end the drag alignment a second
                // time.
                this.dragAlignmentApplied = false;
            }

            this.workflowService.ChangePanelSize(CurrentStep == dragAlignmentStep ? RequestedWorkflowPanelSize.Large : RequestedWorkflowPanelSize.Small);
        }

        /// <summary>
        /// Starts the workflow with given number of visual units.
        /// </summary>
        /// <param name="numPoints">number points to start with</param>
        /// <param name="pointMapping">list of point mappings</param>
        private void StartWithGlobalAlignmentStep(int numPoints, IList<PointMapping> pointMapping)
        {
            // SetCurrentStep fires only on a real change; clearing first makes a restart on the
            // first step still raise CurrentStepChanged.
            CurrentStep = null;  // Just to make sure that events will be fired.
            SetCurrentStep(layerAlignmentStep, default(WorkflowStepDirection));

            // Start point alignment step with the given number of points
            this.pointAlignment.BeginAlignment(
                this.layersToAlign,
                numPoints,
                pointMapping, // Startup holder mapping points
                true,
                true,
				true, // alwaysShowMarks
				null); // marksToShowInLayers

            this.workflowService.ChangePanelSize(RequestedWorkflowPanelSize.Small);
        }
        /// <summary>
        /// Raises CurrentStepChanged only when the step really changes; setting the same step is
        /// silent.
        /// </summary>
        private void SetCurrentStep(IWorkflowStep newStep, WorkflowStepDirection direction)
		{
			if (newStep != CurrentStep)
			{
				CurrentStep = newStep;
				if (CurrentStepChanged != null)
				{
					CurrentStepChanged(this, new StepChangedEventArgs(direction));
				}
			}
		}

        /// <summary>
        /// Locks all layers to be aligned.
        /// </summary>
        private void LockLayersToAlign()
        {
            foreach (var layerToAlign in this.layersToAlign)
            {
                // Each lock handle is kept so UnlockLockedLayers can dispose it; a layer with no
                // lock entry in the service makes the indexer call fail here.
                this.layerLocks.Add(this.layerLockService[layerToAlign.Guid].Lock());
            }
        }

        /// <summary>
        /// Unlocks all locked layers.
        /// </summary>
        private void UnlockLockedLayers()
        {
            foreach (var layerLock in this.layerLocks)
            {
                layerLock.Dispose();
            }
            // Cleared after disposing, so a second EndWorkflow does not dispose the same locks
            // again.
            this.layerLocks.Clear();
        }

        private void OnWorkflowFinished()
        {
            this.WorkflowFinished?.Invoke(this, EventArgs.Empty);
        }
    }
}
