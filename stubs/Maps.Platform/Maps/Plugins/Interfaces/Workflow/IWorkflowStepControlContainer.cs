// Stand-in for the plug-in framework's pairing of a workflow step with the control that shows it.
using System.Windows.Controls;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IWorkflowStepControlContainer : IPluginDescriptor
    {
        Control Control { get; }

        IWorkflowStep Step { get; }
    }
}
