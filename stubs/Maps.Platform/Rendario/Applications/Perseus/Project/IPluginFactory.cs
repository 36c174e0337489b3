// Stand-in for the application core's plug-in: its identity, whether it is active, its services and workflows.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Workflow;

namespace Rendario.Applications.Perseus.Project
{
    public interface IPluginFactory
    {
        Guid PluginGuid { get; }

        string DisplayName { get; }

        Version Version { get; }

        bool Active { get; }

        IEnumerable<T> GetServices<T>() where T : class;

        void InitializeWorkflows(IWorkflowCreator workflowCreator);
    }
}
