/*
 * A debug workflow of three empty steps, each asking for a different workflow panel size, used to
 * check how the panel resizes. The constructor registers a pink placeholder control for each step.
 * Moving between steps sets CurrentStep, raises CurrentStepChanged and then asks the workflow
 * service to resize the panel to the new step's size. Navigation works from the current step's
 * position in the step list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Maps.UI.Workflows.WorkflowSteps;

namespace Maps.UI.Workflows.Workflows
{
    public class DebugTestWorkflow : IWorkflow
    {
        //Only keep in the Debug installer workflow section only, as this is purely for testing and debugging the Workflows->new step panel size options.  

        private readonly DebugTestStep defaultStep;
        private readonly DebugTestStep customStep;
        private readonly DebugTestStep fullStep;
        private IList<DebugTestStep> steps;

        /// <summary>
        /// Looked up from the service locator on every access rather than stored.
        /// </summary>
        private IWorkflowService workflowService => MapsServices.GetService<IWorkflowService>();

        public DebugTestWorkflow(IUIPopulationService uiPopulationService)
        {
            defaultStep = new DebugTestStep { PanelSize = RequestedWorkflowPanelSize.DEFAULT};
            customStep = new DebugTestStep { PanelSize = RequestedWorkflowPanelSize.CUSTOMWIDE};
            fullStep = new DebugTestStep { PanelSize = RequestedWorkflowPanelSize.FULL };

            // The list order is the navigation order: default, custom wide, full.
            steps = new List<DebugTestStep>(new[] { defaultStep, customStep,fullStep});

            // Each placeholder view binds to its own step.
            uiPopulationService.AddControl(new WorkflowStepControlContainer(defaultStep, new UserControl{DataContext=  defaultStep, Background = Brushes.Pink}));
            uiPopulationService.AddControl(new WorkflowStepControlContainer(customStep, new UserControl{DataContext = customStep, Background = Brushes.Pink}));
            uiPopulationService.AddControl(new WorkflowStepControlContainer(fullStep, new UserControl { DataContext = fullStep, Background = Brushes.Pink }));
        }

        #region IWorkflow Members
        /// <summary>
        /// Assigned once per instance, so every read returns the same Guid.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public Guid PluginGuid => Guid.Empty; //not a plugin, it's in the Core workflow

        public bool CanStartWorkflow { get; } = true;
        public string CantStartWorkflowReason { get; } = string.Empty;

        public IEnumerable<IWorkflowStep> Steps => steps;

        public string NameUid => "Debug Layout Test Workflow";

        public string DescriptionUid => "Just here in DEBUG only and useful to test the RequestedWorkflowPanelSize options";

        public IWorkflowStep CurrentStep
        {
            get;
            set;
        }

        public event EventHandler<StepChangedEventArgs> CurrentStepChanged;
        public event EventHandler WorkflowFinished;

        /// <summary>
        /// There is nothing to clean up; CurrentStep stays as it was and WorkflowFinished is not
        /// raised here.
        /// </summary>
        public void EndWorkflow(bool interupt)
        {
        }

        /// <summary>
        /// Before StartWorkflow, CurrentStep is null, so IndexOf gives -1 and MoveNext goes to the
        /// first step. On the last step, at index 2, nextIndex 3 is not below the count of 3, so
        /// WorkflowFinished is raised and CurrentStep stays on the last step. A CurrentStep that is
        /// not a DebugTestStep makes the cast throw.
        /// </summary>
        public void MoveNext()
        {
            int currentIndex = steps.IndexOf((DebugTestStep)CurrentStep);
            int nextIndex = currentIndex + 1;

            if (steps.Count > nextIndex)
            {
                SetCurrentStep(steps[nextIndex], WorkflowStepDirection.Forwards);
                return;
            }

            WorkflowFinished?.Invoke(this, EventArgs.Empty);
        }

        public void MovePrevious()
        {
            int currentIndex = steps.IndexOf((DebugTestStep)CurrentStep);
            int nextIndex = currentIndex - 1;

            // On the first step nextIndex is -1, so the call does nothing.
            if (nextIndex >= 0)
            {
                SetCurrentStep(steps[nextIndex], WorkflowStepDirection.Backwards);
            }
        }

        public bool NextStepAvailable()
        {
            //always available for testing.
            return true;
        }

        /// <summary>
        /// Mirrors MovePrevious: true only when the current step comes after the first. With no
        /// current step, -1 - 1 is negative, so the result is false.
        /// </summary>
        public bool PreviousStepAvailable()
        {
            int currentIndex = steps.IndexOf((DebugTestStep)CurrentStep);
            int nextIndex = currentIndex - 1;

            return nextIndex >= 0;
        }

        public void StartWorkflow()
        {
            // Always goes back to the first step. If that step is already current, no event is
            // raised and no resize happens.
            SetCurrentStep(steps[0], WorkflowStepDirection.None);
        }

        private void SetCurrentStep(DebugTestStep newStep, WorkflowStepDirection direction)
        {
            // A reference comparison, so re-selecting the current step raises no event and causes
            // no resize.
            if (newStep != CurrentStep)
            {
                CurrentStep = newStep;

                // Listeners see the new CurrentStep before the panel is resized.
                CurrentStepChanged?.Invoke(this, new StepChangedEventArgs(direction));

                workflowService.ChangePanelSize(newStep.PanelSize);
            }
        }
        #endregion
    }
}
