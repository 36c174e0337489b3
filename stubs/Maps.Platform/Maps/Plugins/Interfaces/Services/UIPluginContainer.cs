// Stand-in for the plug-in framework's UI plug-in container: keeps the controls registered with it (through
// AddControl) and returns those that implement what is asked for, and the step controls of a workflow.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Interfaces.Services
{
    public class UIPluginContainer : IUIPluginContainer, IUIPopulationService
    {
        private readonly List<object> controls = new List<object>();

        public void AddControl(IPluginDescriptor control)
        {
            lock (controls)
            {
                controls.Add(control);
            }
        }

        public IList<T> GetControlInterfaces<T>() where T : class
        {
            lock (controls)
            {
                return controls.OfType<T>().ToList();
            }
        }

        public dynamic GetControls<T>() where T : class
        {
            return GetControlInterfaces<T>().OfType<Control>().ToList();
        }

        public IList<IWorkflowStepControlContainer> GetStepControls(IWorkflow workflow)
        {
            var steps = workflow?.Steps?.ToList() ?? new List<IWorkflowStep>();
            return GetControlInterfaces<IWorkflowStepControlContainer>()
                .Where(c => steps.Contains(c.Step))
                .OrderBy(c => steps.IndexOf(c.Step))
                .ToList();
        }
    }
}
