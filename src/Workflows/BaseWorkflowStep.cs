/*
 * A named workflow step with no behaviour of its own. Its completed and locked flags are plain
 * fields that any caller may set, and each set raises the matching change event so listeners can
 * react. Leaving the step is never refused, and the name doubles as the display text.
 */
using System;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.UI.Workflows
{
    public class BaseWorkflowStep : IWorkflowStep
    {


        #region IsCompleted

        private bool isCompleted;
        public bool IsCompleted
        {
            get { return isCompleted; }
            set
            {
                // Raises CompletedChanged on every assignment, even when the value is unchanged,
                // so listeners may see repeated events for the same state.
                isCompleted = value;
                OnCompletedChanged();
            }
        }

        #endregion
        #region IsLocked

        private bool isLocked;
        public bool IsLocked
        {
            get { return isLocked; }
            set
            {
                // Same rule as IsCompleted: every set raises LockedChanged, whether or not the
                // value changed.
                isLocked = value;
                OnLockedChanged();
            }
        }

        #endregion
        #region Name

        public string Name { get; private set; }

        #endregion

        public BaseWorkflowStep(string name)
        {
            Name = name;
        }

        #region Events

        public event EventHandler CompletedChanged;
        public event EventHandler LockedChanged;
        public event EventHandler NextStepChanged;

        #endregion
        #region Methods

        /// <summary>
        /// Always allows leaving the step; the requested direction is not examined.
        /// </summary>
        public bool RequestLeaveStep(WorkflowStepDirection direction)
        {
            return true;
        }

        private void OnCompletedChanged()
        {
            CompletedChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnLockedChanged()
        {
            LockedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Has no setter or initializer, so it always reads false.
        /// </summary>
        public bool SkipStep { get; }

        /// <summary>
        /// Returns the name given to the constructor, which is null if null was passed.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        #endregion
    }
}
