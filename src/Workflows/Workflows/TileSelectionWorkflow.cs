/*
 * Runs a single-step workflow in which the user picks tiles of one tile layer, which stays locked
 * for writing while the step is open. It is started through StartTileSelection, not StartWorkflow.
 * StartTileSelection sets the step, raises CurrentStepChanged, takes the lock and hands the layer,
 * name, tile list and validator to the view model. MoveNext completes the run by finishing the
 * view model's selection and raising WorkflowFinished. EndWorkflow, or a switch of the selection
 * mode to None, disposes the lock.
 */
namespace Maps.UI.Workflows.Workflows
{
    using Maps.Common.Services;
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Workflow;
    using System;
    using System.Collections.Generic;
    using ViewModels;

    public class TileSelectionWorkflow : ITileSelectionWorkflow, IWorkflowPrivate
    {
        private static readonly Guid workflowId = new Guid("50449246-3E1D-4673-9979-7FCB5F478F13");

        private readonly ILayerLockService layerLockService = MapsServices.GetService<ILayerLockService>();
        private TileSelectionStepViewModel viewModel;
        /// <summary>
        /// Write lock on the tile layer being selected. It is replaced on each StartTileSelection
        /// and disposed by EndWorkflow.
        /// </summary>
        private IDisposable tileLayerLock;

        public TileSelectionWorkflow(TileSelectionStepViewModel viewModel)
        {
            this.viewModel = viewModel;
            this.TileSelectionStep = new BaseWorkflowStep("Tile Selection");
            this.Steps = new[] { this.TileSelectionStep };

            // Subscribed in the constructor, so turning selection mode off ends the workflow at
            // any time after construction.
            SelectionModeToggle.SelectionModeChanged += this.SelectionModeToggle_SelectionModeChanged;
        }

        public IWorkflowStep TileSelectionStep { get; private set; }

        #region ITileSelectionWorkflow Members

        public bool CanStartWorkflow => true;

        public string CantStartWorkflowReason { get; } = string.Empty;
        /// <summary>
        /// Resolved from the service locator on every access.
        /// </summary>
        private ISelectionModeToggle SelectionModeToggle => MapsServices.GetService<ISelectionModeToggle>();

        public void StartTileSelection(ITileLayer tileLayer, string autofunctionName, ISelectedTileList selectedTileList, Func<string, bool> validateName)
        {
            this.CurrentStep = this.TileSelectionStep;
            this.CurrentStepChanged?.Invoke(this, new StepChangedEventArgs(WorkflowStepDirection.Forward));

            // Any lock from an earlier selection is released before the new layer is locked, so
            // this instance holds at most one tile layer lock.
            this.tileLayerLock?.Dispose();
            this.tileLayerLock = this.layerLockService[tileLayer.Guid].LockFor(LayerPermission.Write);

            this.viewModel.StartSelection(autofunctionName, tileLayer, selectedTileList, validateName);
        }

        #endregion

        #region IWorkflow Members
        public Guid Id => workflowId;

        public Guid PluginGuid => Guid.Empty;

        public string NameUid => "TileSelection.Workflow.Name";

        public string DescriptionUid => "TileSelection.Workflow.Name";

        public IEnumerable<IWorkflowStep> Steps { get; private set; }

        public IWorkflowStep CurrentStep { get; set; }

        public event EventHandler<StepChangedEventArgs> CurrentStepChanged;

        public event EventHandler WorkflowFinished;

        public void StartWorkflow()
        {
            // Only StartTileSelection can start this workflow, since it needs a tile layer and a
            // tile list.
            throw new NotSupportedException();
        }

        public void EndWorkflow(bool interupt)
        {
            this.tileLayerLock?.Dispose();
        }

        public void MoveNext()
        {
            // With a single step, moving next finishes the workflow. The lock is not released
            // here, only in EndWorkflow.
            this.OnWorkflowFinished();
        }

        public void MovePrevious()
        {
            throw new NotSupportedException();
        }

        public bool NextStepAvailable()
        {
            return true;
        }

        public bool PreviousStepAvailable()
        {
            return false;
        }
        #endregion

        #region Event Handlers
        private void SelectionModeToggle_SelectionModeChanged(object sender, SelectionEventArgs e)
        {
            // Any other mode leaves the workflow and its lock untouched.
            if (e.SelectionMode == SelectionMode.None)
            {
                this.EndWorkflow(false);
            }
        }
        #endregion
        #region Methods

        private void OnWorkflowFinished()
        {
            // The view model finishes its selection before WorkflowFinished subscribers run.
            this.viewModel.FinishSelection();
            this.WorkflowFinished?.Invoke(this, EventArgs.Empty);
        }
        #endregion
    }
}
