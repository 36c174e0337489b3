// Stand-in for the plug-in framework's container of the controls that plug-ins and the core register.
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IUIPluginContainer
    {
        void AddControl(IPluginDescriptor control);

        /// <summary>The registered objects that implement T.</summary>
        IList<T> GetControlInterfaces<T>() where T : class;

        /// <summary>The registered controls that implement T, as an IList&lt;Control&gt;. Typed dynamic so that the
        /// container can be loaded where WPF is absent (the tests under Mono).</summary>
        dynamic GetControls<T>() where T : class;

        /// <summary>The step controls registered for the steps of the workflow, in step order.</summary>
        IList<IWorkflowStepControlContainer> GetStepControls(IWorkflow workflow);
    }
}
