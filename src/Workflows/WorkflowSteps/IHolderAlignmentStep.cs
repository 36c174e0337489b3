/*
 * A workflow step with enter and leave calls that can refuse leaving in a given direction.
 */
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.UI.Workflows.WorkflowSteps
{
    public interface IHolderAlignmentStep : IWorkflowStep
    {
        bool CanLeaveStep(WorkflowStepDirection direction);

        void Enter();

        void Leave();
    }
}
