// Stand-in for the plug-in framework's workflow service: the workflows it knows, the one in progress, starting
// and ending them, and the panel the workflow is shown in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IWorkflowService : INotifyPropertyChanged
    {
        IWorkflow CurrentWorkflow { get; }

        bool WorkflowInProgress { get; }

        bool CanStartWorkflow { get; }

        RequestedWorkflowPanelSize PanelSize { get; }

        event EventHandler WorkflowStarted;

        event EventHandler WorkflowEnded;

        event EventHandler<ChangePanelVisibilityEventArgs> ChangePanelVisibilityRequested;

        event EventHandler ExpandSteppersRequested;

        void AddWorkflowCreator(IWorkflowCreator creator);

        IEnumerable<IWorkflow> GetWorkflows();

        bool DetermineCanStartWorkflow<T>(Guid pluginGuid, out string reason) where T : class, IWorkflow;

        void StartWorkflow(IWorkflow workflow);

        void StartLayerAlignment(IList<Guid> layerGuids, List<KeyValuePair<Point, Point>> alignmentPoints, int numAlignmentPoints, Guid pluginGuid,
            bool justFineAlignment = false);

        void StartGlobalAlignment();

        void StartHolderAlignment();

        void StartTileSelection(ITileLayer tileLayer, string autofunctionName, ISelectedTileList selectedTileList, Func<string, bool> validateName);

        void EndWorkflow(bool interrupt);

        void ChangePanelSize(RequestedWorkflowPanelSize size);

        void ExpandSteppers();
    }
}
