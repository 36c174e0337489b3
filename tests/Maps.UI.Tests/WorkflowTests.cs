/*
 * Runs the core workflows through the registered workflow service. The static constructor opens a
 * uniquely named project, builds the focal-plane step with its view model and workflow, builds the
 * tile-selection view model and workflow, and hands both workflows to the service through Creator
 * once for the whole class. Every test shares these objects and the service, and each test checks
 * that no workflow is left in progress when it finishes. TileList collects the tiles that a
 * selection workflow hands back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Data.Layers.Adapters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.ViewModels;
using Maps.UI.ViewModels;
using Maps.UI.Workflows.ViewModels;
using Maps.UI.Workflows.WorkflowSteps;
using Maps.UI.Workflows.Workflows;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.UI.Tests
{
    /// <summary>
    /// The core workflows made as CoreWorkflowCreator makes them (it needs the main window's view model), given
    /// to the registered workflow service once.
    /// </summary>
    public class WorkflowTests
    {
        /// <summary>
        /// Static, so every test works on the same service, step, view models and workflows.
        /// </summary>
        private static readonly IWorkflowService Workflows;
        private static readonly FocalPlaneDefinitionStep FocalStep;
        private static readonly FocalPlaneDefinitionStepViewModel FocalViewModel;
        private static readonly GlobalFocalReferencePlaneWorkflow FocalWorkflow;
        private static readonly TileSelectionStepViewModel TileViewModel;

        static WorkflowTests()
        {
            var application = Core.Application;
            // Workflows start only on an open project.
            Core.Projects.NewProject("Workflows " + Guid.NewGuid().ToString("N"), null, System.IO.Path.Combine(Core.DataFolder, "Projects"), Guid.Empty, true, true);
            Workflows = MapsServices.GetService<IWorkflowService>();
            // The step takes its focal reference plane service, microscope and focus from the
            // services and the active microscope.
            FocalStep = new FocalPlaneDefinitionStep(MapsServices.GetService<IFocalReferencePlaneService>(), application.ActiveMicroscopeManager,
                MapsServices.GetService<IMicroscopeFocus>(), false);
            FocalViewModel = new FocalPlaneDefinitionStepViewModel(FocalStep, MapsServices.GetService<IDialogService>());
            FocalWorkflow = new GlobalFocalReferencePlaneWorkflow(new List<IWorkflowStep> { FocalStep });
            TileViewModel = new TileSelectionStepViewModel(MapsServices.GetService<ISelectionService>(), MapsServices.GetService<ISelectionModeToggle>(),
                MapsServices.GetService<ILicenseService>());
            // Registered only once because the static constructor runs once, so the service never
            // gets the same workflows twice.
            Workflows.AddWorkflowCreator(new Creator(FocalWorkflow, new TileSelectionWorkflow(TileViewModel)));
        }

        [Fact]
        public void TheDialogOffersNoPrivateWorkflowAndTheServiceStartsAndQuitsTheChosenOne()
        {
            var dialog = new WorkflowSelectionDialogViewModel(Core.Application);
            var events = new List<string>();
            // These handlers stay attached to the shared service after this test, but they only
            // append to this test's list.
            Workflows.WorkflowStarted += (s, e) => events.Add("started");
            Workflows.WorkflowEnded += (s, e) => events.Add("ended");

            // Private workflows must not be offered in the selection dialog.
            Assert.DoesNotContain(dialog.AvailableWorkflows, w => w is IWorkflowPrivate);
            dialog.SelectedWorkflow = dialog.AvailableWorkflows.Single(w => w == FocalWorkflow);
            // The command marks the dialog's StartWorkflow; the test then starts the chosen
            // workflow through the service itself.
            dialog.StartWorkflowCommand.Execute(null);
            Workflows.StartWorkflow(dialog.SelectedWorkflow);
            Assert.Same(FocalStep, Workflows.CurrentWorkflow.CurrentStep);
            Workflows.EndWorkflow(true);

            Assert.True(dialog.StartWorkflow);
            Assert.Equal(new[] { "started", "ended" }, events);
            Assert.False(Workflows.WorkflowInProgress);
        }

        [Fact]
        public void TheFocalReferencePlaneIsSetFromThreeFocusPointsAndTheWorkflowEnds()
        {
            var microscope = Core.Application.ActiveMicroscopeManager;
            Workflows.StartWorkflow(FocalWorkflow);
            var stepper = new WorkflowArrowedViewModel(Workflows.CurrentWorkflow, new object[0]);
            // Next stays disabled until the focal plane has been created.
            Assert.False(stepper.NextCommand.CanExecute(null));

            // Before recording each focus point the stage moves 100 micrometers along X, keeping
            // Y, Z, R and T, so the three points are taken at different stage positions.
            foreach (var point in new[] { FocalViewModel.FocusPoint1, FocalViewModel.FocusPoint2, FocalViewModel.FocusPoint3 })
            {
                var at = microscope.CurrentStagePosition;
                microscope.MoveTo(this, new Position(at.X.Value + Length.FromMicrometers(100), at.Y.Value, at.Z, at.R, at.T, null));
                point.SetFocusCommand.Execute(null);
            }
            FocalViewModel.CreateFocalPlaneCommand.Execute(null);
            // Next on the only step ends the workflow, which the last assertion checks.
            stepper.NextCommand.Execute(null);

            Assert.True(MapsServices.GetService<IFocalReferencePlaneService>().IsReferencePlaneSet);
            Assert.False(Workflows.WorkflowInProgress);
        }

        [Fact]
        public void EveryNthTileSelectionReachesTheSelectedTileList()
        {
            // Every tile is marked queued before the selection starts.
            var layer = new TileLayer(3, 2);
            foreach (TileData tile in layer.Tiles)
            {
                tile.Queued = true;
            }
            var list = new TileList { Name = "Focus tiles" };

            // Starts a tile-selection workflow on the layer with the title shown and the list that
            // receives the chosen tiles.
            Workflows.StartTileSelection(new TileLayerAdapter(layer), "Auto focus", list, name => true);
            TileViewModel.SelectNthTileCommand.Execute(null);
            // Moving past the selection step ends the workflow and delivers the selected tiles to
            // list.
            new WorkflowArrowedViewModel(Workflows.CurrentWorkflow, new object[0]).NextCommand.Execute(null);

            Assert.Equal(2, list.SelectedTiles.Count());
            Assert.False(Workflows.WorkflowInProgress);
        }

        /// <summary>
        /// Returns the fixed workflows given to it; the magnification workflow is not available and
        /// throws NotSupportedException if asked for.
        /// </summary>
        private sealed class Creator : IWorkflowCreator
        {
            private readonly IWorkflow[] workflows;

            public Creator(params IWorkflow[] workflows)
            {
                this.workflows = workflows;
            }

            public IEnumerable<IWorkflow> GetWorkflows() => workflows;

            public IWorkflow CreateMagnificationWorkflow(Guid pluginGuid, Action<List<ITileLayer>, double, double> persistAlignment) => throw new NotSupportedException();
        }

        /// <summary>
        /// Keeps tiles in memory in the order they arrive; AddTiles appends without removing
        /// duplicates, and ClearTiles empties the list.
        /// </summary>
        private sealed class TileList : ISelectedTileList
        {
            private readonly List<ITile> tiles = new List<ITile>();

            public string Name { get; set; }

            public IEnumerable<ITile> SelectedTiles => tiles;

            public void ClearTiles() => tiles.Clear();

            public void AddTiles(IEnumerable<ITile> added) => tiles.AddRange(added);
        }
    }
}
