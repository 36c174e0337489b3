/*
 * Pairs a workflow step with the control that displays it, for registration with the UI population
 * service. Both are fixed at construction, and the container reports an empty plugin guid.
 */
using System.Windows.Controls;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.UI.Workflows
{
    public class WorkflowStepControlContainer : IWorkflowStepControlContainer
    {
        #region Constructor

        public WorkflowStepControlContainer(IWorkflowStep step, Control control)
        {
            Control = control;
            Step = step;
        }

        #endregion

        /// <summary>
        /// Explicit implementation, so PluginGuid can only be read through the interface.
        /// </summary>
        System.Guid Maps.Plugins.Interfaces.IPluginDescriptor.PluginGuid
        {
            get { return System.Guid.Empty; }
        }

        public Control Control { get; }
        public IWorkflowStep Step { get; }

    }
}
