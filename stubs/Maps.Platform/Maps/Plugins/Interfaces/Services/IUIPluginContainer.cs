// Stand-in for the plug-in framework's container of the controls that plug-ins and the core register.
using System.Collections.Generic;
using System.Windows.Controls;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IUIPluginContainer
    {
        /// <summary>The registered objects that implement T.</summary>
        IEnumerable<T> GetControlInterfaces<T>() where T : class;

        /// <summary>The registered controls that implement T.</summary>
        IList<Control> GetControls<T>() where T : class;

        /// <summary>The step controls registered for the steps of the workflow, in step order.</summary>
        IList<IWorkflowStepControlContainer> GetStepControls(IWorkflow workflow);
    }
}
