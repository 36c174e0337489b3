/*
 * Drives holder initialization as a one-step workflow around a view model and can chain holder
 * alignment after a successful run. It tracks the holder service's current holder layer and
 * refreshes CanStartWorkflow and its reason whenever that holder changes. Runs begin through
 * OpenInitialization or StartInitialization rather than StartWorkflow. Completion arrives through
 * the view model's Finished event or through MoveNext, and both pass through OnWorkflowFinished.
 * That method ends initialization and raises WorkflowFinished, then, for a non-cancelled run on an
 * initialized holder, may run a quick three-point alignment and offer to start the full holder
 * alignment.
 */
using System;
using System.Collections.Generic;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

using Maps.Common.Services;
using Maps.Plugins.Interfaces.Workflow;
using Maps.UI.ViewModels;
using Maps.Plugins.Services;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces.Services;

namespace Maps.UI.Workflows.Workflows
{
    /// <summary>
    /// Workflow for running holder initialization to initialize holder according specified project fiducial points.
    /// </summary>
    public class HolderInitializationWorkflow : IHolderInitializationWorkflow
    {
        #region Private members

        /// <summary>
        /// Current holder layer.
        /// </summary>
        private HolderLayer currentHolder;

        /// <summary>
        /// Holder service instance.
        /// </summary>
        private readonly IHolderServiceInternal holderService = MapsServices.GetService<IHolderServiceInternal>();

        /// <summary>
        /// Workflow service instance
        /// </summary>
        private readonly IWorkflowService workflowService = MapsServices.GetService<IWorkflowService>();

        /// <summary>
        /// Dialog service instance
        /// </summary>
        private readonly Maps.Plugins.Interfaces.Services.DialogService.IDialogService dialogService = MapsServices.GetService<Maps.Plugins.Interfaces.Services.DialogService.IDialogService>();

        #endregion

        private HolderInitializationViewModel HolderInitializationViewModel { get; }
        private HolderAlignmentViewModel HolderAlignmentViewModel { get; }

        /// <summary>
        /// Constructs an instance of <see cref="HolderInitializationWorkflow"/>.
        /// </summary>
        /// <param name="vm">The holder initialization view model.</param>
        /// <param name="avm">The holder alignment view model.</param>
        public HolderInitializationWorkflow(HolderInitializationViewModel vm, HolderAlignmentViewModel avm)
        {
            this.HolderInitializationViewModel = vm;
            this.HolderAlignmentViewModel = avm;

            this.HolderInitializationStep = new BaseWorkflowStep("Fiducial locations");
            Steps = new[] { this.HolderInitializationStep };

            // Field initializers have already resolved the services, so the current holder can be
            // read here. UpdateState runs now so that CanStartWorkflow is valid before the first
            // holder change.
            currentHolder = holderService.CurrentHolderLayer;
            UpdateState();

            this.holderService.CurrentHolderChanged += HolderService_CurrentHolderChanged;
            // The view model's Finished event carries a bool, which is forwarded as the cancelled
            // flag.
            HolderInitializationViewModel.Finished += InitializationStepViewModel_Finished;
        }

        /// <summary>
        /// Specification if after finish it should follow with a quick alignment to holder?
        /// </summary>
        public bool ContinueWithQuickHolderAlignment
        {
            // Read only after a non-cancelled finish on an initialized holder; when true,
            // OnWorkflowFinished runs a three-point quick alignment to the holder.
            get;
            set;
        }

        /// <summary>
        /// Should we ask to continue with the holder alignment after successfully initializes holder?
        /// </summary>
        public bool ContinueWithHolderAlignment
        {
            // Read only after a non-cancelled finish on an initialized holder; when true, the user
            // is asked whether to start holder alignment, provided the workflow service says it
            // can start.
            get;
            set;
        }

        /// <summary>
        /// Opens holder initialization process with already specified set of infos about fiducials.
        /// </summary>
        /// <param name="pluginGuid">specified initializing plugin guid</param>
        /// <param name="fiducialList">list of information of initializing fiducials</param>
        public void OpenInitialization(Guid pluginGuid, IList<IFiducialSourceInfo> fiducialList)
        {
            // The holder is handed over and initialization begun before the step is announced. The
            // fiducial sources are supplied last, after listeners have seen the step.
            HolderInitializationViewModel.SetHolder(currentHolder);
            HolderInitializationViewModel.BeginInitialization();
            CurrentStep = this.HolderInitializationStep;
            CurrentStepChanged?.Invoke(this, new StepChangedEventArgs(default(WorkflowStepDirection)));
            HolderInitializationViewModel.SetFiducialSources(pluginGuid, fiducialList);
        }

        /// <summary>
        /// Starts the initialization with already by specified initializing plugin guid and list of infos about fiducials.
        /// </summary>
        /// <param name="pluginGuid">specified initializing plugin guid</param>
        /// <param name="fiducialList">list of information of initializing fiducials</param>
        public void StartInitialization(Guid pluginGuid, IList<IFiducialSourceInfo> fiducialList)
        {
            HolderInitializationViewModel.SetHolder(currentHolder);
            HolderInitializationViewModel.BeginInitialization();
            CurrentStep = this.HolderInitializationStep;
            CurrentStepChanged?.Invoke(this, new StepChangedEventArgs(default(WorkflowStepDirection)));
            // Same sequence as OpenInitialization except the final call, which starts
            // initialization with the fiducials instead of only setting them as sources.
            HolderInitializationViewModel.StartInitialization(pluginGuid, fiducialList);
        }

        #region IWorkflow Members

        private static readonly Guid workflowId = new Guid("C476AFF6-7B1B-4970-9BEB-B83CE739038E");

        /// <inheritdoc/>
        public Guid Id
        {
            get { return workflowId; }
        }

        /// <inheritdoc/>
        public Guid PluginGuid
        {
            get { return Guid.Empty; }
        }

        /// <inheritdoc/>
        public string NameUid
        {
            get { return "HolderInitialization.Workflow.Name"; }
        }

        /// <inheritdoc/>
        public string DescriptionUid
        {
            get { return "HolderInitialization.Workflow.Name"; }
        }

        /// <inheritdoc/>
        public bool CanStartWorkflow { get; private set; }

        /// <inheritdoc/>
        public string CantStartWorkflowReason { get; private set; }

        /// <inheritdoc/>
        public IEnumerable<IWorkflowStep> Steps { get; private set; }

        /// <summary>
        /// Holder initialization workflow step.
        /// </summary>
        public IWorkflowStep HolderInitializationStep
        {
            get;
        }

        /// <inheritdoc/>
        public IWorkflowStep CurrentStep { get; set; }

        /// <inheritdoc/>
        public event EventHandler<StepChangedEventArgs> CurrentStepChanged;

        /// <inheritdoc/>
        public event EventHandler WorkflowFinished;

        private void InitializationStepViewModel_Finished(object sender, EventArgs<bool> e)
        {
            // e.Data is taken as the cancelled flag, so true ends the workflow without any
            // follow-up alignment.
            this.OnWorkflowFinished(e.Data);
        }

        /// <inheritdoc/>
        public void EndWorkflow(bool interupt)
        {
            // Only ends the view model's initialization; the interrupt flag does not change what
            // happens, and no event is raised.
            HolderInitializationViewModel.EndInitialization();
        }

        /// <inheritdoc/>
        public void MoveNext()
        {
            // Passing false treats a move forward as a non-cancelled finish, so follow-up
            // alignments can still run if the holder is initialized.
            OnWorkflowFinished(false);
        }

        /// <inheritdoc/>
        public void MovePrevious()
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public bool NextStepAvailable()
        {
            return false;
        }

        /// <inheritdoc/>
        public bool PreviousStepAvailable()
        {
            return false;
        }

        /// <inheritdoc/>
        public void StartWorkflow()
        {
            // Initialization needs a plugin guid and a fiducial list, so it can only be entered
            // through OpenInitialization or StartInitialization.
            throw new NotSupportedException();
        }

        private void UpdateState()
        {
            // The checks run in order: first a missing holder or one without fiducials, then an
            // already initialized holder. For example, a holder with fiducials and Initialized
            // false reaches the last branch and may start.
            if (currentHolder == null || !currentHolder.HasFiducials)
            {
                CanStartWorkflow = false;
                CantStartWorkflowReason = "No holder with fiducials available";
            }
            else if (currentHolder.Initialized)
            {
                CanStartWorkflow = false;
                CantStartWorkflowReason = "Holder already initialized";
            }
            else
            {
                CanStartWorkflow = true;
            }
        }

        private void HolderService_CurrentHolderChanged(object sender, EventArgs e)
        {
            // Raised by the holder service; the new current holder replaces the cached one and the
            // start conditions are recomputed.
            currentHolder = holderService.CurrentHolderLayer;
            UpdateState();
        }

        private void OnWorkflowFinished(bool canceled)
        {
            // Initialization is ended and listeners are told the workflow finished before any
            // follow-up alignment starts.
            this.HolderInitializationViewModel.EndInitialization();
            this.WorkflowFinished?.Invoke(this, new EventArgs());
            if (!canceled)
            {
                // Comparing with true also covers a null holder, which skips the follow-ups.
                if (currentHolder?.Initialized == true)
                {
                    if (ContinueWithQuickHolderAlignment)
                    {
                        // Quick alignment uses three points, no old platform and this workflow's
                        // PluginGuid as the new platform.
                        HolderAlignmentViewModel.QuickAlignToHolder(pointCount: 3, oldPlatform: null, newPlatform: PluginGuid);
                    }
                    // The conditions short-circuit left to right, so the dialog is shown only if
                    // the flag is set and the workflow service reports that holder alignment can
                    // start; the returned reason is not used.
                    if (ContinueWithHolderAlignment
                        && workflowService.DetermineCanStartWorkflow<IHolderAlignmentWorkflow>(Guid.Empty, out string reason)
                        && dialogService.ShowMessage(
                            caption: "Holder alignment",
                            message: @"Holder initialization was successfull. It is recommended to continue with the holder alignment before you start to work with the project.
You can also run the alignment later.
Do you want to start the alignment now?") == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Yes)
                    {
                        // Reached only when the user answers Yes.
                        workflowService.StartHolderAlignment();
                    }
                }
            }
        }
        #endregion
    }
}
