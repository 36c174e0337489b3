/*
 * Wraps a holder alignment view model as a one-step workflow. The constructor subscribes to the
 * view model's Finished and Cancelled events, and both simply raise WorkflowFinished, so
 * completion is driven by the view model rather than by step navigation. StartWorkflow selects the
 * single step, notifies listeners and then starts the alignment. EndWorkflow stops the alignment
 * only when cancelled.
 */
using System;
using System.Collections.Generic;

using Maps.Plugins.Interfaces.Workflow;
using Maps.UI.ViewModels;
using Maps.Plugins.Services;

namespace Maps.UI.Workflows.Workflows
{
    /// <summary>
    /// Workflow for running alignment of hardware holder to the main stage
    /// </summary>
    public class HolderAlignmentWorkflow : IHolderAlignmentWorkflow
    {
        private HolderAlignmentViewModel HolderAlignmentViewModel { get; }

        /// <inheritdoc/>
        public Guid Id { get; } = new Guid("{98659522-2a21-4c30-ab50-454f9e6f640d}");

        /// <summary>
        /// Constructs an instance of <see cref="HolderAlignmentWorkflow"/>.
        /// </summary>
        /// <param name="vm">The holder alignment view model.</param>
        public HolderAlignmentWorkflow(HolderAlignmentViewModel vm)
        {
            HolderAlignmentViewModel = vm;
            // Both handlers raise the same WorkflowFinished with empty arguments, so listeners
            // cannot tell a finish from a cancel by the event alone.
            HolderAlignmentViewModel.Finished += HolderAlignmentViewModel_Finished;
            HolderAlignmentViewModel.Cancelled += HolderAlignmentViewModel_Cancelled;
            HolderAlignmentStep = new BaseWorkflowStep("Fiducial locations");
            Steps = new[] { HolderAlignmentStep };
        }

        /// <inheritdoc/>
        public string NameUid => "HolderAlignment.Workflow.Name";

        /// <inheritdoc/>
        public string DescriptionUid => "HolderAlignment.Workflow.Description";

        /// <inheritdoc/>
        public Guid PluginGuid => Guid.Empty;


        /// <inheritdoc/>
        public bool CanStartWorkflow => true;

        /// <inheritdoc/>
        public string CantStartWorkflowReason => string.Empty;

        // Workflow steps to use during the holder alignment.
        /// <inheritdoc/>
        public IEnumerable<IWorkflowStep> Steps { get; private set; }

        /// <summary>
        /// Holder alignment workflow step.
        /// </summary>
        public IWorkflowStep HolderAlignmentStep { get; }

        /// <inheritdoc/>
        public IWorkflowStep CurrentStep { get; set; }

        /// <inheritdoc/>
        public event EventHandler<StepChangedEventArgs> CurrentStepChanged;

        /// <inheritdoc/>
        public void StartWorkflow()
        {
            CurrentStep = HolderAlignmentStep;
            // The auto-property setter raises nothing, so the step change is announced here by
            // hand, and it is sent before StartAlignment runs.
            CurrentStepChanged?.Invoke(this, new StepChangedEventArgs(default(WorkflowStepDirection)));
            HolderAlignmentViewModel.StartAlignment();
        }

        /// <inheritdoc/>
        public void MoveNext()
        {
            // Finishes the workflow immediately, without asking the view model whether the
            // alignment is complete.
            OnWorkflowFinished();
        }

        /// <inheritdoc/>
        public void MovePrevious()
        {
            // The single step leaves nothing to go back to.
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public bool NextStepAvailable()
        {
            return false;
        }

        /// <inheritdoc/>
        public bool PreviousStepAvailable()
        {
            return false;
        }

        /// <inheritdoc/>
        public event EventHandler WorkflowFinished;

        public void EndWorkflow(bool cancelled)
        {
            if (cancelled)
            {
                // Only a cancelled run stops the alignment in the view model; on a normal end the
                // view model is left as it is.
                HolderAlignmentViewModel.EndAlignment();
            }
            // Clearing the step raises no CurrentStepChanged event.
            CurrentStep = null;
        }

        private void HolderAlignmentViewModel_Cancelled(object sender, EventArgs e)
        {
            OnWorkflowFinished();
        }

        private void HolderAlignmentViewModel_Finished(object sender, EventArgs e)
        {
            OnWorkflowFinished();
        }

        private void OnWorkflowFinished()
        {
            WorkflowFinished?.Invoke(this, EventArgs.Empty);
        }
    }
}
