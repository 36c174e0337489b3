// Stand-in for the plug-in framework's event arguments of a workflow step change.
using System;

namespace Maps.Plugins.Interfaces.Workflow
{
    public class StepChangedEventArgs : EventArgs
    {
        public StepChangedEventArgs(WorkflowStepDirection direction)
        {
            Direction = direction;
        }

        public WorkflowStepDirection Direction { get; }
    }
}
