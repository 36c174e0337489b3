// Stand-in for the plug-in framework's workflow view model shown as a row of steps: the workflow with the
// controls of its steps, the control of the current step, moving to the next or previous step, the steps shown
// (all once the steppers are expanded) and the width the current step asks of the panel.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.ViewModels
{
    public class WorkflowArrowedViewModel : WorkflowViewModel
    {
        private readonly IWorkflowService workflowService = MapsServices.GetService<IWorkflowService>();
        private bool stepsExpanded;

        public WorkflowArrowedViewModel(IWorkflow workflow, IEnumerable<object> stepControls)
            : base(workflow)
        {
            StepControls = stepControls?.ToList() ?? new List<object>();
            NextCommand = new MapsCommand(_ => Move(WorkflowStepDirection.Forward), _ => workflow != null && workflow.NextStepAvailable(), nameof(NextCommand), false);
            PreviousCommand = new MapsCommand(_ => Move(WorkflowStepDirection.Back), _ => workflow != null && workflow.PreviousStepAvailable(), nameof(PreviousCommand), false);
            ExpandWorkflowStepsCommand = new MapsCommand(_ => workflowService.ExpandSteppers(), nameof(ExpandWorkflowStepsCommand), false);
            if (workflow != null)
            {
                workflow.CurrentStepChanged += (s, e) => Refresh();
                foreach (IWorkflowStep step in workflow.Steps)
                {
                    step.CompletedChanged += (s, e) => Refresh();
                    step.NextStepChanged += (s, e) => Refresh();
                }
            }
            workflowService.ExpandSteppersRequested += (s, e) =>
            {
                stepsExpanded = !stepsExpanded;
                OnPropertyChanged(nameof(VisibleSteps));
            };
            workflowService.PropertyChanged += WorkflowService_PropertyChanged;
        }

        public IReadOnlyList<object> StepControls { get; }

        public IMapsCommand NextCommand { get; }

        public IMapsCommand PreviousCommand { get; }

        public IMapsCommand ExpandWorkflowStepsCommand { get; }

        public object CurrentStepControl => StepControls.OfType<IWorkflowStepControlContainer>().FirstOrDefault(c => c.Step == Workflow?.CurrentStep)?.Control;

        /// <summary>The current step, or every step once the steppers are expanded.</summary>
        public IEnumerable<IWorkflowStep> VisibleSteps => Workflow == null ? Enumerable.Empty<IWorkflowStep>()
            : stepsExpanded ? Workflow.Steps : Workflow.Steps.Where(s => s == Workflow.CurrentStep);

        /// <summary>The width of the workflow panel for the size the current step asks for; NaN lets it take its room.</summary>
        public double PanelWidth
        {
            get
            {
                switch (workflowService.PanelSize)
                {
                    case RequestedWorkflowPanelSize.Small:
                        return 250;
                    case RequestedWorkflowPanelSize.Large:
                        return 600;
                    case RequestedWorkflowPanelSize.CUSTOMWIDE:
                        return 900;
                    case RequestedWorkflowPanelSize.FULL:
                        return double.NaN;
                    default:
                        return 350;
                }
            }
        }

        private void Move(WorkflowStepDirection direction)
        {
            if (Workflow.CurrentStep != null && !Workflow.CurrentStep.RequestLeaveStep(direction))
            {
                return;
            }
            if (direction == WorkflowStepDirection.Forward)
            {
                Workflow.MoveNext();
            }
            else
            {
                Workflow.MovePrevious();
            }
        }

        private void Refresh()
        {
            OnPropertyChanged(nameof(CurrentStepControl));
            OnPropertyChanged(nameof(VisibleSteps));
            ((MapsCommand)NextCommand).RaiseCanExecuteChanged();
            ((MapsCommand)PreviousCommand).RaiseCanExecuteChanged();
        }

        private void WorkflowService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IWorkflowService.PanelSize))
            {
                OnPropertyChanged(nameof(PanelWidth));
            }
        }
    }
}
