// Stand-in for the plug-in framework's workflow step: its state and whether it may be left.
using System;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IWorkflowStep
    {
        string Name { get; }

        bool IsCompleted { get; }

        bool IsLocked { get; }

        bool SkipStep { get; }

        event EventHandler CompletedChanged;

        event EventHandler LockedChanged;

        event EventHandler NextStepChanged;

        bool RequestLeaveStep(WorkflowStepDirection direction);
    }
}
