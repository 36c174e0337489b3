// Stand-in for the plug-in framework's workflow creator: hands its workflows to the workflow service and makes the
// magnification alignment workflow for plug-ins.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IWorkflowCreator
    {
        IEnumerable<IWorkflow> GetWorkflows();

        IWorkflow CreateMagnificationWorkflow(Guid pluginGuid, Action<List<ITileLayer>, double, double> persistAlignment);
    }
}
