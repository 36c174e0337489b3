// Stand-in for the plug-in framework's UI plug-in container: keeps the controls registered with it (through
// AddControl; a plug-in's control of a kind is made when that kind is first asked for, on the asking UI thread) and
// returns those that implement what is asked for, and the step controls of a workflow.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Interfaces.Services
{
    public class UIPluginContainer : IUIPluginContainer, IUIPopulationService
    {
        private readonly List<object> controls = new List<object>();
        private readonly List<KeyValuePair<Type, Func<IPluginDescriptor>>> pluginControls = new List<KeyValuePair<Type, Func<IPluginDescriptor>>>();

        public void AddControl(IPluginDescriptor control)
        {
            lock (controls)
            {
                controls.Add(control);
            }
        }

        /// <summary>Registers a plug-in's control of the given kind, made when that kind is first asked for.</summary>
        public void AddControl(Type kind, Func<IPluginDescriptor> create)
        {
            lock (controls)
            {
                pluginControls.Add(new KeyValuePair<Type, Func<IPluginDescriptor>>(kind, create));
            }
        }

        public IList<T> GetControlInterfaces<T>() where T : class
        {
            lock (controls)
            {
                foreach (var pluginControl in pluginControls.Where(pair => typeof(T).IsAssignableFrom(pair.Key)).ToList())
                {
                    pluginControls.Remove(pluginControl);
                    controls.Add(pluginControl.Value());
                }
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
