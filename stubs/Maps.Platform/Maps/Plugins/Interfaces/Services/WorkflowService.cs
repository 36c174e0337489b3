// Stand-in for the plug-in framework's workflow service: gathers the workflows of the creators it is given and of
// the plug-ins (offering private ones, started by code, to no one else), runs one workflow at a time on the open
// project (start, finish or interrupt, raising its events), and keeps the panel size the current step asks for.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Workflow;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Types;
using Angle = Rendario.Common.Quantities.Angle;
using Position = Rendario.Applications.SAL.Position;

namespace Maps.Plugins.Interfaces.Services
{
    public class WorkflowService : IWorkflowService
    {
        /// <summary>Id of the core's holder alignment workflow.</summary>
        public static readonly Guid HolderAlignmentWorkflowId = new Guid("98659522-2a21-4c30-ab50-454f9e6f640d");

        private readonly List<IWorkflowCreator> creators = new List<IWorkflowCreator>();
        private readonly Func<IEnumerable<IWorkflow>> pluginWorkflows;
        private readonly Func<Guid> currentPlugin;
        private readonly IProjectService projectService;

        /// <param name="pluginWorkflows">The workflows the plug-ins made.</param>
        /// <param name="currentPlugin">The plug-in of the microscope in use.</param>
        /// <param name="projectService">Gives the open project, which every workflow works on.</param>
        public WorkflowService(Func<IEnumerable<IWorkflow>> pluginWorkflows, Func<Guid> currentPlugin, IProjectService projectService)
        {
            this.pluginWorkflows = pluginWorkflows;
            this.currentPlugin = currentPlugin;
            this.projectService = projectService;
            projectService.CurrentProjectChanged += (s, e) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStartWorkflow)));
        }

        public IWorkflow CurrentWorkflow { get; private set; }

        public bool WorkflowInProgress => CurrentWorkflow != null;

        public bool CanStartWorkflow => Refusal == null;

        /// <summary>Why no workflow can start now; null if one can.</summary>
        private string Refusal => WorkflowInProgress ? "Another workflow is in progress."
            : projectService.CurrentProject == null ? "No project is open." : null;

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
                : Refusal ?? (workflow.CanStartWorkflow ? string.Empty : workflow.CantStartWorkflowReason);
            return reason.Length == 0;
        }

        public void StartWorkflow(IWorkflow workflow)
        {
            // A holder initialisation chosen by the user opens for the current plug-in with the current holder's
            // fiducials, each shown by the image the simulated device gives for it.
            var initialization = workflow as IHolderInitializationWorkflow;
            Begin(workflow, initialization == null ? (Action)workflow.StartWorkflow
                : () => initialization.OpenInitialization(currentPlugin(), FiducialSources()));
        }

        /// <summary>
        /// Drives the simulated microscope to each fiducial of the current holder (its place in the holder definition)
        /// and adds the blank frame it gives there as an image pyramid layer of the current project's current group.
        /// </summary>
        private static IList<IFiducialSourceInfo> FiducialSources()
        {
            const int frameSize = 512;
            var sources = new List<IFiducialSourceInfo>();
            HolderLayer holder = MapsServices.GetService<IHolderServiceInternal>()?.CurrentHolderLayer;
            PerseusProject project = MapsServices.GetService<IProjectService>()?.CurrentProject;
            var microscope = MapsServices.GetService<IMicroscopeManager>();
            if (holder == null || project == null || microscope == null)
            {
                return sources;
            }
            LayerGroup group = project.GetCurrentLayerGroup();
            foreach (FiducialInfo fiducial in holder.Fiducials)
            {
                var rotation = new Angle(microscope.CurrentStagePosition.R.GetValueOrDefault().Radians);
                PointLength place = holder.HolderToStageCurrent(fiducial.Definition.FiducialDefinitions.First(d => d.Name == fiducial.Name).Location, rotation);
                var stage = new Position(new Rendario.Common.Quantities.Length(place.X.Meters), new Rendario.Common.Quantities.Length(place.Y.Meters), null, rotation, null);
                microscope.MoveTo(holder, stage.ToBaseType());
                var reference = fiducial.GetReferenceImage();
                var width = reference == null ? null : new Rendario.Types.Length(reference.PixelSizeWidth.Meters * frameSize);
                var layer = new ImagePyramidLayer { DisplayName = project.GetUniqueLayerName(group, fiducial.Name), HorizontalFieldWidth = width, VerticalFieldWidth = width, StagePosition = stage };
                string location = PerseusImagePyramidManager.GetPyramidLocation(project, layer, -1);
                var size = new System.Drawing.Size(frameSize, frameSize);
                using (var frame = new System.Drawing.Bitmap(frameSize, frameSize))
                using (var provider = new PerseusTileImageProvider(Path.Combine(location, "data"), size, ImagePyramid.DefaultTilePathTemplate, 0, false))
                {
                    var pyramid = new ImagePyramid(size, System.Drawing.Point.Empty, size, provider);
                    pyramid.DrawImage(frame, new System.Drawing.Rectangle(System.Drawing.Point.Empty, size));
                    PerseusImagePyramidManager.WritePyramidParameters(location, pyramid);
                }
                group.Layers.Add(layer);
                sources.Add(new FiducialSourceInfo(fiducial, layer.Guid));
            }
            return sources;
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
            if (!CanStartWorkflow || !workflow.CanStartWorkflow)
            {
                MapsServices.GetService<IDialogService>().ShowMessage("Workflow",
                    Refusal ?? workflow.CantStartWorkflowReason, ButtonPreset.OK, DialogIcon.Warning);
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
