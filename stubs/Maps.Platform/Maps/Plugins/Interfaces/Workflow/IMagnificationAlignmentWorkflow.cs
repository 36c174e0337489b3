// Stand-in for the plug-in framework's magnification alignment workflow type, by which plug-ins ask the workflow service for it.
namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IMagnificationAlignmentWorkflow : ILayerAlignmentWorkflow
    {
    }
}
