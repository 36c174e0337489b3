// Stand-in for the plug-in framework's workflow service: gathers the workflows of the creators it is given and of
// the plug-ins (offering private ones, started by code, to no one else), runs one workflow at a time (start, finish or interrupt, raising its events), and keeps the panel size the
// current step asks for.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Workflow;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class WorkflowService : IWorkflowService
    {
        /// <summary>Id of the core's holder alignment workflow.</summary>
        public static readonly Guid HolderAlignmentWorkflowId = new Guid("98659522-2a21-4c30-ab50-454f9e6f640d");

        private readonly List<IWorkflowCreator> creators = new List<IWorkflowCreator>();
        private readonly Func<IEnumerable<IWorkflow>> pluginWorkflows;
        private readonly Func<Guid> currentPlugin;

        /// <param name="pluginWorkflows">The workflows the plug-ins made.</param>
        /// <param name="currentPlugin">The plug-in of the microscope in use.</param>
        public WorkflowService(Func<IEnumerable<IWorkflow>> pluginWorkflows, Func<Guid> currentPlugin)
        {
            this.pluginWorkflows = pluginWorkflows;
            this.currentPlugin = currentPlugin;
        }

        public IWorkflow CurrentWorkflow { get; private set; }

        public bool WorkflowInProgress => CurrentWorkflow != null;

        public bool CanStartWorkflow => !WorkflowInProgress;

        public RequestedWorkflowPanelSize PanelSize { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler WorkflowStarted;

        public event EventHandler WorkflowEnded;

        public event EventHandler<ChangePanelVisibilityEventArgs> ChangePanelVisibilityRequested;

        public event EventHandler ExpandSteppersRequested;

        public void AddWorkflowCreator(IWorkflowCreator creator)
        {
            creators.Add(creator);
        }

        public IEnumerable<IWorkflow> GetWorkflows()
        {
            return AllWorkflows().Where(w => !(w is IWorkflowPrivate)).ToList();
        }

        public bool DetermineCanStartWorkflow<T>(Guid pluginGuid, out string reason) where T : class, IWorkflow
        {
            T workflow = AllWorkflows().OfType<T>().FirstOrDefault(w => w.PluginGuid == pluginGuid);
            reason = workflow == null ? "The workflow is not available."
                : WorkflowInProgress ? "Another workflow is in progress."
                : workflow.CanStartWorkflow ? string.Empty : workflow.CantStartWorkflowReason;
            return reason.Length == 0;
        }

        public void StartWorkflow(IWorkflow workflow)
        {
            // A holder initialisation chosen by the user opens for the current plug-in, where the user finds the
            // fiducials; a plug-in that has images of them starts it through the workflow itself.
            var initialization = workflow as IHolderInitializationWorkflow;
            Begin(workflow, initialization == null ? (Action)workflow.StartWorkflow
                : () => initialization.OpenInitialization(currentPlugin(), new List<IFiducialSourceInfo>()));
        }

        public void StartLayerAlignment(IList<Guid> layerGuids, List<KeyValuePair<Point, Point>> alignmentPoints, int numAlignmentPoints, Guid pluginGuid,
            bool justFineAlignment = false)
        {
            ILayerAlignmentWorkflow workflow = Find<ILayerAlignmentWorkflow>(w => w.PluginGuid == pluginGuid);
            Begin(workflow, () => workflow.StartWorkflow(layerGuids, justFineAlignment, alignmentPoints, numAlignmentPoints));
        }

        public void StartGlobalAlignment()
        {
            IGlobalAlignmentWorkflow workflow = Find<IGlobalAlignmentWorkflow>(w => true);
            Begin(workflow, workflow.StartWorkflow);
        }

        public void StartHolderAlignment()
        {
            IWorkflow workflow = Find<IWorkflow>(w => w.Id == HolderAlignmentWorkflowId);
            Begin(workflow, workflow.StartWorkflow);
        }

        public void StartTileSelection(ITileLayer tileLayer, string autofunctionName, ISelectedTileList selectedTileList, Func<string, bool> validateName)
        {
            ITileSelectionWorkflow workflow = Find<ITileSelectionWorkflow>(w => true);
            Begin(workflow, () => workflow.StartTileSelection(tileLayer, autofunctionName, selectedTileList, validateName));
        }

        public void EndWorkflow(bool interrupt)
        {
            IWorkflow workflow = CurrentWorkflow;
            if (workflow == null)
            {
                return;
            }
            workflow.WorkflowFinished -= Workflow_WorkflowFinished;
            CurrentWorkflow = null;
            workflow.EndWorkflow(interrupt);
            PanelSize = RequestedWorkflowPanelSize.Normal;
            OnStateChanged();
            WorkflowEnded?.Invoke(this, EventArgs.Empty);
        }

        public void ChangePanelSize(RequestedWorkflowPanelSize size)
        {
            if (PanelSize != size)
            {
                PanelSize = size;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PanelSize)));
            }
        }

        /// <summary>Asks the main window to show or hide a side panel.</summary>
        public void ChangePanelVisibility(RequestedPanel panel, bool visible)
        {
            ChangePanelVisibilityRequested?.Invoke(this, new ChangePanelVisibilityEventArgs(panel, visible));
        }

        public void ExpandSteppers()
        {
            ExpandSteppersRequested?.Invoke(this, EventArgs.Empty);
        }

        private T Find<T>(Func<T, bool> match) where T : class, IWorkflow
        {
            return AllWorkflows().OfType<T>().FirstOrDefault(match)
                ?? throw new InvalidOperationException($"No {typeof(T).Name} workflow is available.");
        }

        private IEnumerable<IWorkflow> AllWorkflows()
        {
            return creators.SelectMany(c => c.GetWorkflows()).Concat(pluginWorkflows()).ToList();
        }

        private void Begin(IWorkflow workflow, Action start)
        {
            // A workflow that can't start is not started: the user is told why, in DetermineCanStartWorkflow's words.
            if (WorkflowInProgress || !workflow.CanStartWorkflow)
            {
                MapsServices.GetService<IDialogService>().ShowMessage("Workflow",
                    WorkflowInProgress ? "Another workflow is in progress." : workflow.CantStartWorkflowReason, ButtonPreset.OK, DialogIcon.Warning);
                return;
            }
            CurrentWorkflow = workflow;
            workflow.WorkflowFinished += Workflow_WorkflowFinished;
            OnStateChanged();
            WorkflowStarted?.Invoke(this, EventArgs.Empty);
            start();
        }

        private void Workflow_WorkflowFinished(object sender, EventArgs e)
        {
            if (ReferenceEquals(sender, CurrentWorkflow))
            {
                EndWorkflow(false);
            }
        }

        private void OnStateChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentWorkflow)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WorkflowInProgress)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStartWorkflow)));
        }
    }
}
