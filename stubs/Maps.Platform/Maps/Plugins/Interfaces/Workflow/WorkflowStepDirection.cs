// Stand-in for the plug-in framework's direction of a move between workflow steps.
namespace Maps.Plugins.Interfaces.Workflow
{
    public enum WorkflowStepDirection
    {
        Undefined,
        None,
        Forward,
        Back,
        Forwards = Forward,
        Backwards = Back
    }
}
