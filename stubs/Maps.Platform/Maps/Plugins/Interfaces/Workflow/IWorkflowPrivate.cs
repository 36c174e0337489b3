// Stand-in for the plug-in framework's mark of a workflow that is started by code, not picked by the user.
namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IWorkflowPrivate : IWorkflow
    {
    }
}
