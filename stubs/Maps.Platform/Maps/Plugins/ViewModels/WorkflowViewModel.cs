// Stand-in for the plug-in framework's workflow view model: the workflow that a workflow panel shows.
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.ViewModels
{
    public class WorkflowViewModel : ViewModelBase
    {
        public WorkflowViewModel(IWorkflow workflow)
        {
            Workflow = workflow;
        }

        /// <summary>Null when no workflow runs.</summary>
        public IWorkflow Workflow { get; }
    }
}
