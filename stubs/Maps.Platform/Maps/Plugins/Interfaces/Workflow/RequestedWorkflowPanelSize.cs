// Stand-in for the plug-in framework's workflow panel sizes a step can ask for.
namespace Maps.Plugins.Interfaces.Workflow
{
    public enum RequestedWorkflowPanelSize
    {
        Normal,
        Small,
        Large,
        DEFAULT,
        CUSTOMWIDE,
        FULL
    }
}
