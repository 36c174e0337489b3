// Stand-in for the plug-in framework's workflow: a named sequence of steps that the workflow service starts and ends.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IWorkflow
    {
        Guid Id { get; }

        Guid PluginGuid { get; }

        string NameUid { get; }

        string DescriptionUid { get; }

        bool CanStartWorkflow { get; }

        string CantStartWorkflowReason { get; }

        IEnumerable<IWorkflowStep> Steps { get; }

        IWorkflowStep CurrentStep { get; set; }

        event EventHandler<StepChangedEventArgs> CurrentStepChanged;

        event EventHandler WorkflowFinished;

        void StartWorkflow();

        void EndWorkflow(bool interupt);

        void MoveNext();

        void MovePrevious();

        bool NextStepAvailable();

        bool PreviousStepAvailable();
    }
}
