/*
 * Holder alignment step whose navigation is gated by two settable flags, CanGoForward and
 * CanGoBack, both false until assigned. Enter and Leave do nothing but raise matching events. The
 * locked and completed flags raise their change events only when the value actually changes, so
 * assigning the same value again stays silent.
 */
using Maps.Plugins.Interfaces.Workflow;
using System;

namespace Maps.UI.Workflows.WorkflowSteps
{
    public class FiducialAlignmentStep : IHolderAlignmentStep
    {
        public FiducialAlignmentStep()
        {

        }

        public bool RequestLeaveStep(WorkflowStepDirection direction)
        {
            return true;
        }

        /// <summary>
        /// Forward maps to CanGoForward, and every other direction falls through to CanGoBack.
        /// RequestLeaveStep, by contrast, approves any direction.
        /// </summary>
        public bool CanLeaveStep(WorkflowStepDirection direction)
        {
            if (direction == WorkflowStepDirection.Forward)
            {
                return CanGoForward;
            }
            else
            {
                return CanGoBack;
            }
        }

        public bool CanGoBack { get; set; }
        public bool CanGoForward { get; set; }

        /// <summary>
        /// Raising Entered and Left is all that Enter and Leave do.
        /// </summary>
        public void Enter()
        {
            Entered?.Invoke(this, EventArgs.Empty);
        }

        public void Leave()
        {
            Left?.Invoke(this, EventArgs.Empty);
        }

        public string Name
        {
            get { return "Fiducial Alignment"; }
        }

       
        public bool IsLocked { get { return isLocked; }
            set
            {
                if (isLocked!=value)
                {
                    isLocked = value;
                    LockedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        private bool isLocked;

       
        public event EventHandler Entered;

        public event EventHandler Left;

        public event EventHandler LockedChanged;

        public event EventHandler CompletedChanged;

        public bool IsCompleted { get { return isCompleted; }
            set
            {
                if (isCompleted != value)
                {
                    isCompleted = value;
                    CompletedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        private bool isCompleted;

        public event EventHandler NextStepChanged;

        public bool SkipStep => false;
    }
}
