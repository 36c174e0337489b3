/*
 * Minimal workflow step whose title is the text of its configured panel size. It is never skipped,
 * always allows leaving, and has plain settable completed and locked flags.
 */
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using System;

namespace Maps.UI.Workflows.WorkflowSteps
{
    public class DebugTestStep : IWorkflowStep
    {
        public bool IsCompleted { get; set; }
        public bool IsLocked { get; set; }

        public string Name => PanelSize.ToString();

        public bool SkipStep => false;

        public RequestedWorkflowPanelSize PanelSize { get; set; }

        public event EventHandler CompletedChanged;
        public event EventHandler LockedChanged;
        public event EventHandler NextStepChanged;

        protected void OnCompletedChanged()
        {
            CompletedChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void OnLockedChanged()
        {
            LockedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true for either direction, so navigation away from this step is never blocked.
        /// </summary>
        public bool RequestLeaveStep(WorkflowStepDirection direction)
        {
            return true;
        }
    }
}
