// Stand-in for a plug-in of the application core: its identity, the services it offers and the workflows it makes
// (the microscope's plug-in: the magnification alignment of its layers, whose shifts it keeps per layer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Workflow;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.App
{
    public class Plugin : IPluginFactory
    {
        private readonly List<object> services;
        private readonly Dictionary<Guid, Point> magnificationShifts = new Dictionary<Guid, Point>();

        public Plugin(Guid pluginGuid, string displayName, Version version, params object[] services)
        {
            PluginGuid = pluginGuid;
            DisplayName = displayName;
            Version = version;
            this.services = services.ToList();
        }

        public Guid PluginGuid { get; }

        public string DisplayName { get; }

        public Version Version { get; }

        public bool Active => true;

        public IEnumerable<T> GetServices<T>() where T : class
        {
            return services.OfType<T>();
        }

        public void InitializeWorkflows(IWorkflowCreator workflowCreator)
        {
            if (GetServices<MicroscopeManager>().Any(m => m.PluginGuid == PluginGuid))
            {
                IWorkflow workflow = workflowCreator.CreateMagnificationWorkflow(PluginGuid, PersistMagnificationAlignment);
                if (workflow != null)
                {
                    services.Add(workflow);
                }
            }
        }

        private void PersistMagnificationAlignment(List<ITileLayer> layers, double shiftX, double shiftY)
        {
            foreach (ITileLayer layer in layers)
            {
                magnificationShifts[layer.Guid] = new Point(shiftX, shiftY);
            }
        }
    }
}
