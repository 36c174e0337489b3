using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.WindowService;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.UI.Workflows.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using ILayerLockService = Maps.Plugins.Interfaces.Services.ILayerLockService;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.Workflows.Workflows
{
	/// <summary>
	/// Base class for layer aligning workflow
	/// </summary>
	[ExcludeFromCodeCoverage] // workflow does handle of plugins and UIs that are not fully accessible from test project
	public abstract class LayerAlignmentBaseWorkflow : ILayerAlignmentWorkflow
	{
		/// <summary>
		/// Dialog service
		/// </summary>
		protected IDialogService dialogService => MapsServices.GetService<IDialogService>();

		/// <summary>
		/// Projects manager
		/// </summary>
		protected IProjectService projectManager => MapsServices.GetService<IProjectService>();

		/// <summary>
		/// Layer lock service
		/// </summary>
		protected ILayerLockService layerLockService => MapsServices.GetService<ILayerLockService>();

		/// <summary>
		/// Workflow service
		/// </summary>
		protected IWorkflowService workflowService => MapsServices.GetService<IWorkflowService>();

		/// <summary>
		/// Selection service
		/// </summary>
		protected ISelectionService selectionService => MapsServices.GetService<ISelectionService>();

		/// <summary>
		/// Select layers step view model
		/// </summary>
		protected readonly ISelectionLayerStep selectLayersViewModel;

		/// <summary>
		/// Point alignment view model
		/// </summary>
		protected readonly ICoarseAlignmentStep pointAlignmentViewModel;

		/// <summary>
		/// Fine alignment view model
		/// </summary>
		protected readonly IFineAlignmentStep fineAlignmentViewModel;

		/// <summary>
		/// Flag to determine if point alignment in progress
		/// </summary>
		public bool pointAlignmentApplied;

		/// <summary>
		/// Whether to use transformations for alignment.
		/// </summary>
		protected virtual bool AlignmentUseTransformation => true;

		/// <summary>
		/// Workflow steps
		/// </summary>
		public IEnumerable<IWorkflowStep> Steps { get; private set; }

		/// <summary>
		/// Layers that need be part of alignment for a given alignment workflow
		/// </summary>
		public IEnumerable<ILayer> alignableLayers { get; set; }

		/// <inheritdoc />
		public abstract Guid Id { get; }

		/// <inheritdoc />
		public abstract Guid PluginGuid { get; }

		/// <inheritdoc />
		public abstract string NameUid { get; }

		/// <inheritdoc />
		public abstract string DescriptionUid { get; }

		/// <inheritdoc />
		public bool CanStartWorkflow => true;

		/// <inheritdoc />
		public string CantStartWorkflowReason => string.Empty;

		/// <inheritdoc />
		public event EventHandler<StepChangedEventArgs> CurrentStepChanged;

		/// <inheritdoc />
		public event EventHandler WorkflowFinished;

		private IWorkflowStep currentStep;

		/// <inheritdoc />
		public IWorkflowStep CurrentStep
		{
			get => currentStep;
			set
			{
				// Reports Back when the new step comes before the current one, otherwise Forward.
				var direction = Steps.ToList().IndexOf(value) < GetCurrentStepIndex()
					? WorkflowStepDirection.Back
					: WorkflowStepDirection.Forward;
				currentStep = value;
				OnCurrentStepChanged(direction);
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="steps">steps</param>
		/// <param name="selectLayersViewModel">select layers step view model</param>
		/// <param name ="pointAlignmentViewModel">point alignment step view model</param>
		/// <param name="fineAlignmentViewModel">fine alignment step view model</param>
		public LayerAlignmentBaseWorkflow(
			IEnumerable<IWorkflowStep> steps,
			ISelectionLayerStep selectLayersViewModel,
			ICoarseAlignmentStep pointAlignmentViewModel,
			IFineAlignmentStep fineAlignmentViewModel)
		{
			// The index checks in MoveNext, MovePrevious and EndWorkflow treat 0, 1 and 2 as
			// selection, point alignment and fine alignment, so exactly three steps are required.
			// Count() enumerates steps once here, and the sequence is enumerated again on every
			// later access.
			if (steps.Count() != 3)
				throw new InvalidOperationException("Layer alignment workflow requires 3 steps.");

			Steps = steps;
			this.selectLayersViewModel = selectLayersViewModel;
			this.pointAlignmentViewModel = pointAlignmentViewModel;
			this.fineAlignmentViewModel = fineAlignmentViewModel;
		}

		/// <inheritdoc />
		public void StartWorkflow()
		{
			ResetInternalData();
			StartWithSelectionLayerStep();
		}

		/// <inheritdoc />
		public void StartWorkflow(IList<Guid> guids, bool justFineAlignment, List<KeyValuePair<Point, Point>> points = null, int numPoints = 1)
		{
			if (guids == null)
				throw new ArgumentNullException(nameof(guids));

			// Clears the layers and the applied flag left over from an earlier run before anything
			// new is stored.
			ResetInternalData();

			// Stays null when no points are given, so the subclass can tell "no points" apart from
			// an empty list.
			IList<PointMapping> pointMappings = null;
			if (points != null)
			{
				pointMappings = new List<PointMapping>();
				foreach (KeyValuePair<Point, Point> p in points)
					pointMappings.Add(new PointMapping(p));
			}

			// An empty guid list falls back to the selection step. Any points passed in are
			// ignored in that case.
			if (guids.Count == 0)
			{
				StartWithSelectionLayerStep();
				return;
			}

			// Guids with no matching layer in the current project are skipped, so this list can be
			// shorter than guids.
			layersToAlign = FindLayers(guids.ToList());
			if (justFineAlignment)
				StartWithJustFineAlignmentStep();
			else
				StartWithAlignmentStep(numPoints, pointMappings);
		}

		/// <inheritdoc />
		public void EndWorkflow(bool cancelled = false)
		{
			if (cancelled)
			{
				// An index of -1 (workflow not started or current step not in Steps) matches no
				// case, so only the locks are released.
				switch (GetCurrentStepIndex())
				{
					case 0:
						selectLayersViewModel.EndSelection();
						break;
					case 1:
						pointAlignmentViewModel.EndAlignment(true);
						break;
					case 2: // fine alignment
						fineAlignmentViewModel.CancelFineAlignment();
						if (pointAlignmentApplied)
						{
							// Undoes the coarse alignment that was applied before entering fine
							// alignment, then ends it, so a cancel from the last step leaves the
							// layers as they were before the workflow.
							pointAlignmentViewModel.ReturnFromFine(layersToAlign, true, AlignmentUseTransformation);
							pointAlignmentViewModel.EndAlignment(true);
						}
						break;
				}
			}

			// Runs whether or not the workflow was cancelled, so every lock taken by
			// LockLayersToAlign is released when the workflow ends.
			UnlockLockedLayers();
		}

		/// <inheritdoc />
		public abstract void MoveNext();

		/// <summary>
		/// Move to next step
		/// </summary>
		/// <param name="alignmentType">alignment type</param>
		protected void MoveNext(AlignmentType alignmentType)
		{
			try
			{
				if (GetCurrentStepIndex() < 0)
					throw new InvalidOperationException("Impossible to move alignment workflow to the next step. The workflow is not started.");

				var nextStepIndex = GetCurrentStepIndex() + 1;

				// Past the last of the three steps, the subclass completes the workflow instead of
				// changing step.
				if (nextStepIndex >= Steps.ToList().Count)
				{
					MoveNextToFinish();
					return;
				}

				// Read before EndSelection is called, because the selection step is closed
				// straight afterwards.
				alignableLayers = selectLayersViewModel.GetSelectedLayersForAlignment(alignmentType);

				// The move to the next step is allowed if the layer selection has occurred for aligning.
				selectLayersViewModel.EndSelection();

				// With nothing selected the workflow stays on the selection step; CurrentStep is
				// not changed and no step-changed event is raised.
				if (nextStepIndex == 1 && !alignableLayers.Any())
				{
					dialogService.ShowMessage(
						"Information",
						"Select layer(s) to perform alignment", icon: MessageDialog.DialogIcon.Information);
					return;
				}

				// Setting CurrentStep raises CurrentStepChanged before the subclass hook below
				// runs, so listeners see the new step first.
				CurrentStep = Steps.ToList()[nextStepIndex];

				if (nextStepIndex == 1)
					MoveToNextAlignmentStep();
				else if (nextStepIndex == 2)
					MoveToNextFineAlignmentStep();
			}
			catch (Exception e)
			{
				var msg = "Failed to move alignment workflow to the next step.";
				dialogService.ShowUnexpectedError(msg, e);
				Log.Error(msg, e);
			}
		}

		/// <inheritdoc />
		public bool NextStepAvailable()
		{
			var currentStepIndex = GetCurrentStepIndex();
			// Also true on the last step, because moving next from there finishes the workflow.
			return currentStepIndex >= 0 && currentStepIndex < Steps.Count();
		}

		/// <inheritdoc />
		public void MovePrevious()
		{
			try
			{
				// Index 0 has no earlier step and -1 means the workflow has not started; both are
				// reported through the catch block below.
				if (GetCurrentStepIndex() <= 0)
					throw new InvalidOperationException(
						"Impossible to move alignment workflow to the previous step. The workflow is either not started or already at the first step.");

				// The step index is read again after the assignment, so the hook below matches the
				// step just entered (0 or 1).
				CurrentStep = Steps.ToList()[GetCurrentStepIndex() - 1];
				var index = GetCurrentStepIndex();
				if (index == 0)
					MoveToPreviousSelectionLayerStep();
				else if (index == 1)
					MoveToPreviousAlignmentStep();
			}
			catch (Exception e)
			{
				var msg = "Failed to move alignment workflow to the previous step.";
				dialogService.ShowUnexpectedError(msg, e);
				Log.Error(msg, e);
			}
		}

		/// <inheritdoc />
		public bool PreviousStepAvailable()
		{
			return GetCurrentStepIndex() > 0;
		}

		/// <inheritdoc />
		public bool CanDragLayer(Guid layerGuid)
		{
			// Dragging is only allowed on the fine alignment step, and only for layers that were
			// resolved into layersToAlign.
			if (CurrentStep == Steps.Last())
			{
				var layer = FindProjectLayer(layerGuid);
				return layer != null && layersToAlign.Contains(layer);
			}

			return false;
		}

		/// <inheritdoc />
		public void DragAlignLayers(Point moveVector)
		{
			if (CurrentStep == Steps.Last())
				fineAlignmentViewModel.Move(new PointD(moveVector.X, moveVector.Y));
		}

		/// <summary>
		/// Get index of current step
		/// </summary>
		/// <returns>index</returns>
		private int GetCurrentStepIndex()
		{
			// Returns -1 when CurrentStep is null or is not one of Steps.
			return Steps.ToList().IndexOf(CurrentStep);
		}


		/// <summary>
		/// Notifyes that current workflow step has chanegd
		/// </summary>
		/// <param name="direction">workflow direction</param>
		private void OnCurrentStepChanged(WorkflowStepDirection direction)
		{
			CurrentStepChanged?.Invoke(this,new StepChangedEventArgs(direction));
		}

		private void OnWorkflowFinished()
		{
			WorkflowFinished?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Find layers with given GUID
		/// </summary>
		/// <param name="guids">list of layer GUIDs</param>
		/// <returns>list of layers</returns>
		private List<ILayer> FindLayers(List<Guid> guids)
		{
			List<ILayer> layersToAlign = new List<ILayer>();
			foreach (var guid in guids)
			{
				var layer = FindProjectLayer(guid);
				if (layer != null)
					layersToAlign.Add(layer);
			}

			return layersToAlign;
		}

		/// <summary>
		/// Find project layer
		/// </summary>
		/// <param name="guid">layer GUID</param>
		/// <returns>layer</returns>
		private ILayer FindProjectLayer(Guid guid)
		{
			return projectManager.CurrentProject.FindLayer(guid);
		}

		/// <summary>
		/// Reset workflow internal data before a new workflow execution
		/// </summary>
		private void ResetInternalData()
		{
			// Clears the shared list instead of replacing it. The layer locks are not touched
			// here; they are released in EndWorkflow.
			layersToAlign.Clear();
			pointAlignmentApplied = false;
			// The step of the last run is forgotten, so the first step of this run is reported as
			// Forward and not as Back.
			currentStep = null;
		}

		/// <summary>
		/// Locks all the layers that are to be aligned
		/// </summary>
		protected void LockLayersToAlign()
		{
			// Dictionary.Add throws if the same layer guid is locked twice without
			// UnlockLockedLayers running in between.
			foreach (var layer in layersToAlign)
				layerLocks.Add(layer.Guid, layerLockService[layer.Guid].Lock());
		}

		/// <summary>
		/// Releases all lock on layers that were locked
		/// </summary>
		protected void UnlockLockedLayers()
		{
			foreach (var layerLock in layerLocks)
				layerLock.Value.Dispose();
			// Emptied after disposal so that a later unlock does not dispose the same locks again.
			layerLocks.Clear();
		}

		/// <summary>
		/// Fine alignment step start. It is used to signal the end of the alignment process and push any 
		/// necessery updates to the remaining object (.e.g. the rest of the UI).
		/// </summary>
		protected void Finished()
		{
			OnWorkflowFinished();
		}

		/// <summary>
		/// Move alignment workfow to next step
		/// </summary>
		protected abstract void MoveNextToFinish();

		/// <summary>
		/// Move alignemt workflow to previous alignment step
		/// </summary>
		protected abstract void MoveToPreviousAlignmentStep();

		/// <summary>
		/// Move alignment workflow to previous selection layer step
		/// </summary>
		protected abstract void MoveToPreviousSelectionLayerStep();

		/// <summary>
		/// Move alignemt workflow to next fine alignment step
		/// </summary>
		protected abstract void MoveToNextFineAlignmentStep();

		/// <summary>
		/// Move alignment workflow to next alignment step
		/// </summary>
		protected abstract void MoveToNextAlignmentStep();

		/// <summary>
		/// Start alignment workflow. This method is specific to each alignment workflow
		/// </summary>
		/// <param name="numPoints">number of points</param>
		/// <param name="pointMapping">point mappings</param>
		protected abstract void StartWithAlignmentStep(int numPoints, IList<PointMapping> pointMapping);


		/// <summary>
		/// Start alignment workflow with just fine alignment step
		/// </summary>
		protected abstract void StartWithJustFineAlignmentStep();

		/// <summary>
		/// Start alignment workflow with select layers step
		/// </summary>
		protected abstract void StartWithSelectionLayerStep();

		/// <summary>
		/// Layers to be aligned.
		/// </summary>
		public IList<ILayer> layersToAlign = new List<ILayer>();

		/// <summary>
		/// List of locks held for each alignment layer.
		/// </summary>
		public Dictionary<Guid, IDisposable> layerLocks = new Dictionary<Guid, IDisposable>();

	}
}
