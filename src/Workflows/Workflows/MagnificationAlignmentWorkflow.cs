/*
 * Specializes the shared layer alignment workflow for magnification alignment, which goes from
 * layer selection through one-point alignment straight to fine alignment, with no drag step. Each
 * override closes the outgoing view model, opens the next one and sets the panel size: large for
 * point alignment, normal otherwise. The layer list, the point-applied flag and the layer locks
 * are inherited state that these overrides read and update. Finishing hands the aligned layers and
 * the final X and Y shift to the persistAlignment callback given to the constructor, and the
 * plugin GUID is supplied the same way.
 */
namespace Maps.UI.Workflows.Workflows
{
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Maps.Plugins.Data;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Workflow;
    using Maps.Plugins.Interfaces;
    using Maps.UI.Workflows.Interfaces;

    public class MagnificationAlignmentWorkflow : LayerAlignmentBaseWorkflow, IMagnificationAlignmentWorkflow
    {
        private static readonly Guid workflowId = new Guid("B3D1C07E-E88E-4AE4-BA45-B7267B028CA4");

        private readonly Guid pluginGuid;

        private readonly Action<List<ITileLayer>, double, double> persistAlignment;

        public override Guid Id => workflowId;

        public override string NameUid => "MagnificationAlignment.Workflow.Name";

        public override string DescriptionUid => "MagnificationAlignment.Workflow.Description";

        /// <summary>
        /// Passed to ReturnFromFine when going back from fine alignment to point alignment.
        /// </summary>
        protected override bool AlignmentUseTransformation => false;

        public override Guid PluginGuid => this.pluginGuid;

        public MagnificationAlignmentWorkflow(
            IEnumerable<IWorkflowStep> steps,
            ISelectionLayerStep selectLayersViewModel,
            ICoarseAlignmentStep pointAlignmentViewModel,
            IFineAlignmentStep fineAlignmentViewModel,
            Guid pluginGuid,
            Action<List<ITileLayer>, double, double> persistAlignment)
            : base(steps, selectLayersViewModel, pointAlignmentViewModel, fineAlignmentViewModel)
        {
            this.pluginGuid = pluginGuid;
            this.persistAlignment = persistAlignment;
        }

        public override void MoveNext()
        {
            this.MoveNext(AlignmentType.MagnificationFine);
        }

        protected override void MoveNextToFinish()
        {
            // Each fine-alignment layer is wrapped by Adapters.CreateAdapter and cast to
            // ITileLayer, and the cast throws InvalidCastException for an adapter of another type.
            // The raw X and Y shift are persisted before the fine alignment is completed and the
            // workflow finishes.
            this.persistAlignment(this.fineAlignmentViewModel.AlignmentLayers.Select(x => (ITileLayer)Adapters.CreateAdapter(x)).ToList(), this.fineAlignmentViewModel.ShiftX.RawValue, this.fineAlignmentViewModel.ShiftY.RawValue);

            this.fineAlignmentViewModel.CompleteFineAlignment();
            this.Finished();
        }

        protected override void StartWithSelectionLayerStep()
        {
            this.CurrentStep = this.Steps.First();
            this.selectLayersViewModel.RefreshLayers();
            this.workflowService.ChangePanelSize(RequestedWorkflowPanelSize.Normal);
        }

        protected override void StartWithJustFineAlignmentStep()
        {
            this.LockLayersToAlign();
            // The third entry of Steps is taken as the fine step, so the sequence needs at least
            // three steps. Fine alignment starts at zero offset, and pointAlignmentApplied stays
            // unset.
            this.CurrentStep = this.Steps.ToList()[2];
            this.fineAlignmentViewModel.BeginFineAlignment(this.layersToAlign, true, false, 0.0, 0.0);
            this.workflowService.ChangePanelSize(RequestedWorkflowPanelSize.Normal);
        }

        protected override void StartWithAlignmentStep(int numPoints, IList<PointMapping> pointMapping)
        {
            // Starting directly in point alignment is rejected. A run enters only through layer
            // selection or straight into fine alignment.
            throw new InvalidOperationException("One-Point alignment is not possible at the start of Magnification Workflow");
        }

        protected override void MoveToNextAlignmentStep()
        {
            // The alignable layers become the layers to align. They are locked and stored as the
            // selection to restore if the user goes back.
            this.layersToAlign = this.alignableLayers.ToList();
            // Locked on leaving layer selection; going back there releases them again.
            this.LockLayersToAlign();
            this.selectLayersViewModel.SetPreviousSelectedLayers(this.layersToAlign);
            this.pointAlignmentViewModel.BeginAlignment(this.layersToAlign, 1, null, false, false, false, null);
            this.workflowService.ChangePanelSize(RequestedWorkflowPanelSize.Large);
        }

        protected override void MoveToNextFineAlignmentStep()
        {
            // The shift is read before EndAlignment closes the point step and is used as fine
            // alignment's starting offsets. For example, a one-point shift of (3, -2) starts fine
            // alignment at 3 and -2 instead of 0.0 and 0.0.
            var onePointShift = this.pointAlignmentViewModel.GetOnePointShift();
            this.pointAlignmentViewModel.EndAlignment(false);
            this.pointAlignmentApplied = true;
            this.fineAlignmentViewModel.BeginFineAlignment(this.layersToAlign, true, false, onePointShift.X, onePointShift.Y);
            this.workflowService.ChangePanelSize(RequestedWorkflowPanelSize.Normal);
        }

        protected override void MoveToPreviousAlignmentStep()
        {
            this.fineAlignmentViewModel.CancelFineAlignment();
            // A committed point alignment is reopened from that state. Otherwise, as after a start
            // straight into fine alignment, a fresh one-point alignment is begun.
            if (this.pointAlignmentApplied)
            {
                this.pointAlignmentViewModel.ReturnFromFine(this.layersToAlign, false, this.AlignmentUseTransformation);
                this.pointAlignmentApplied = false;
            }
            else
            {
                this.pointAlignmentViewModel.BeginAlignment(this.layersToAlign, 1, null, false, false, false, null);
            }

            this.workflowService.ChangePanelSize(RequestedWorkflowPanelSize.Large);
        }

        protected override void MoveToPreviousSelectionLayerStep()
        {
            this.pointAlignmentViewModel.EndAlignment(true);
            // Going back to selection discards the point alignment and releases the locks taken in
            // MoveToNextAlignmentStep, so they can be taken again on the next forward move.
            this.UnlockLockedLayers();
            this.selectLayersViewModel.RefreshLayers();
            this.selectLayersViewModel.SetPreviousSelectedLayers(this.layersToAlign);
            this.workflowService.ChangePanelSize(RequestedWorkflowPanelSize.Normal);
        }
    }
}
