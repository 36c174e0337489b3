/*
 * Runs one pass over a sequence of steps that the caller supplies. StartWorkflow selects the first
 * step, and NextStepAvailable waits until that step reports completion. MoveNext then ends the
 * workflow by raising WorkflowFinished without visiting any later step. Going back and ending the
 * workflow change nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Maps.Plugins.Interfaces.Workflow;

namespace Maps.UI.Workflows.Workflows
{
    public class GlobalFocalReferencePlaneWorkflow : IWorkflow
    {
        private IEnumerable<IWorkflowStep> steps;
        private IWorkflowStep currentStep;

        #region IWorkflow

        public GlobalFocalReferencePlaneWorkflow(IEnumerable<IWorkflowStep> steps)
        {
            this.steps = steps;
        }

        public IWorkflowStep CurrentStep
        {
            get
            {
                return this.currentStep;
            }
            set
            {
                // Every assignment raises CurrentStepChanged with Forward, even when the value is
                // unchanged or null, so the assignment in StartWorkflow is what notifies
                // listeners.
                this.currentStep = value;
                OnCurrentStepChanged(WorkflowStepDirection.Forward);
            }
        }

        public event EventHandler<StepChangedEventArgs> CurrentStepChanged;

        protected void OnCurrentStepChanged(WorkflowStepDirection direction)
        {
            this.CurrentStepChanged?.Invoke(this, new StepChangedEventArgs(direction));
        }

        public event EventHandler WorkflowFinished;

        protected void OnWorkflowFinished()
        {
            this.WorkflowFinished?.Invoke(this, EventArgs.Empty);
        }

        public string DescriptionUid
        {
            get
            {
                return "GlobalFocalReferencePlane.Workflow.Description";
            }
        }

        public Guid Id
        {
            get
            {
                // The guid is parsed on each read but always yields the same value, so the
                // identity stays stable.
                return new Guid("B27A0C37-6ABF-4982-9241-A62B6538638F");
            }
        }

        public string NameUid
        {
            get
            {
                return "GlobalFocalReferencePlane.Workflow.Name";
            }
        }

        public Guid PluginGuid
        {
            get
            {
                return Guid.Empty;
            }
        }

        public bool CanStartWorkflow
        {
            get
            {
                return true;
            }
        }

        public string CantStartWorkflowReason
        {
            get
            {
                return string.Empty;
            }
        }

        public IEnumerable<IWorkflowStep> Steps
        {
            get
            {
                return this.steps;
            }
        }

        public void EndWorkflow(bool interupt)
        {
        }

        public void MoveNext()
        {
            // Any remaining steps are skipped, and the host is told the workflow is done as soon
            // as it moves on.
            OnWorkflowFinished();
        }

        public void MovePrevious()
        {
        }

        public bool NextStepAvailable()
        {
            // Stays false until a step is selected and that step marks itself completed.
            return CurrentStep != null && CurrentStep.IsCompleted;
        }

        public bool PreviousStepAvailable()
        {
            return false;
        }

        public void StartWorkflow()
        {
            // First throws InvalidOperationException if the supplied sequence is empty.
            CurrentStep = this.steps.First();
        }
        #endregion
    }
}
