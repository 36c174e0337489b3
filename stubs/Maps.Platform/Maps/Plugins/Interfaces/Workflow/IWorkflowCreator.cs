// Stand-in for the plug-in framework's workflow creator: hands its workflows to the workflow service.
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IWorkflowCreator
    {
        IEnumerable<IWorkflow> GetWorkflows();
    }
}
