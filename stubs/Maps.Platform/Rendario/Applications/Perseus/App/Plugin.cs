// Stand-in for a plug-in of the application core: its identity and the services it offers.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Workflow;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.App
{
    public class Plugin : IPluginFactory
    {
        private readonly List<object> services;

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
        }
    }
}
