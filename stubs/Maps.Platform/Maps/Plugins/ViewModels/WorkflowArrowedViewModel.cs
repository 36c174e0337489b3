// Stand-in for the plug-in framework's workflow view model shown as a row of steps: the workflow with the
// controls of its steps.
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.ViewModels
{
    public class WorkflowArrowedViewModel : WorkflowViewModel
    {
        public WorkflowArrowedViewModel(IWorkflow workflow, IEnumerable<object> stepControls)
            : base(workflow)
        {
            StepControls = stepControls?.ToList() ?? new List<object>();
        }

        public IReadOnlyList<object> StepControls { get; }
    }
}
