/*
 * Builds the application's built-in workflows once, at construction. For each step it registers a
 * container with the UI population service, pairing the step with its view so the host can show
 * the right view. The constructor resolves its services from the application container and lets
 * every active plugin add its workflows first through this creator. It then builds the core
 * workflows in a fixed order into one list that GetWorkflows hands out. Each builder catches any
 * exception, logs it and shows an error dialog, so one failing workflow does not stop the rest.
 * Plugins can also ask for a magnification alignment workflow, which is returned to them rather
 * than kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;
using Maps.UI.Views;
using Maps.UI.Workflows.ViewModels;
using Maps.UI.Workflows.Views;
using Maps.UI.Workflows.WorkflowSteps;
using Maps.UI.Workflows.Workflows;

namespace Maps.UI.Workflows
{
    public class CoreWorkflowCreator : IWorkflowCreator
    {
        #region Fields

        private readonly IPerseusApplication application;
        private readonly IDialogService dialogService;
        private readonly IUIPopulationService uiPopulationService;

        private readonly MainWindowViewModel mainWindowViewModel;
        /// <summary>
        /// Core workflows in the order the constructor built them. GetWorkflows returns this same
        /// list, and workflows made by CreateMagnificationWorkflow are not added to it.
        /// </summary>
        private readonly List<IWorkflow> coreWorkflowsList;
        private readonly ISelectionModeToggle selectionModeToggle;
        private readonly ILicenseService licenseService;
        private readonly ISelectionService selectionService;

        #endregion
        #region Constructor

        /// <summary>
        /// Services are resolved once here. The builders and any plugin calls back into this
        /// creator rely on these fields being set before InitializePluginsWorkflows runs.
        /// </summary>
        public CoreWorkflowCreator(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            this.application = application;
            dialogService = application.ServiceContainer.GetService<IDialogService>();
            uiPopulationService = application.ServiceContainer.GetService<IUIPopulationService>();
            selectionService = application.ServiceContainer.GetService<ISelectionService>();
            selectionModeToggle = application.ServiceContainer.GetService<ISelectionModeToggle>();
            licenseService = application.ServiceContainer.GetService<ILicenseService>();
            this.mainWindowViewModel = mainWindowViewModel;

            // The list must exist before any builder runs, since each builder appends to it.
            coreWorkflowsList = new List<IWorkflow>();
            // Runs before the core builders and outside any try block, so an exception thrown from
            // a plugin's InitializeWorkflows leaves this constructor.
            InitializePluginsWorkflows();
            // The order of these calls sets the order of the list: layer and global alignment,
            // global focal reference plane, tile selection, holder alignment, holder
            // initialization, then the debug workflow where it is compiled in.
            CreateAlignmentWorkflows();
            CreateGlobalFocalReferencePlaneWorkflow();
            CreateTileSelectionWorkflow();
            CreateHolderAlignmentWorkflow();
            CreateHolderInitialiationWorkflow();
            CreateDebugTestWorkflow();
        }

        #endregion

        #region Debug only workflows

        /// <summary>
        /// The Conditional attribute removes the constructor's call to this method outside DEBUG
        /// builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void CreateDebugTestWorkflow()
        {
            // DebugTestWorkflow registers its own step controls with the UI population service in
            // its constructor, so only the workflow itself is added here.
            DebugTestWorkflow workflow = new DebugTestWorkflow(uiPopulationService);
            coreWorkflowsList.Add(workflow);
        }

        #endregion

        #region Global Focal Reference Plane workflow creation

        /// <summary>
        /// Builds the workflow only when a microscope manager is present and connected, and the
        /// focus service exists and supports a global focal reference plane. Otherwise it adds
        /// nothing and shows nothing.
        /// </summary>
        private void CreateGlobalFocalReferencePlaneWorkflow()
        {
            try
            {
                IMicroscopeManager manager = application.ActiveMicroscopeManager;
                IMicroscopeFocus focusController = application.ServiceContainer.GetService<IMicroscopeFocus>();
                if (manager != null && manager.IsConnected && focusController != null &&
                    focusController.SupportsGlobalFocalReferencePlane)
                {
                    // This single step is both the workflow's only step and the key for its view
                    // container, which ties the view to the step the workflow will make current.
                    FocalPlaneDefinitionStep step =
                        new FocalPlaneDefinitionStep(
                            application.ServiceContainer.GetService<IFocalReferencePlaneService>(),
                            manager, focusController, false);
                    List<IWorkflowStep> steps = new List<IWorkflowStep>
                    {
                        step
                    };
                    FocalPlaneDefinitionStepViewModel vm =
                        new FocalPlaneDefinitionStepViewModel(step,
                            application.ServiceContainer.GetService<IDialogService>());
                    GlobalFocalReferencePlaneWorkflow workflow = new GlobalFocalReferencePlaneWorkflow(steps);
                    FocalPlaneDefinitionStepView view = new FocalPlaneDefinitionStepView {DataContext = vm};
                    WorkflowStepControlContainer container = new WorkflowStepControlContainer(step, view);
                    uiPopulationService.AddControl(container);

                    coreWorkflowsList.Add(workflow);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and reported through the dialog service, and no workflow
                // is added. The remaining builders still run.
                string msg = "Failed to create the Global Focal Reference Plane workflow.";
                Log.Error(msg, ex);
                dialogService.ShowUnexpectedError(msg, ex, true);
            }
        }

        #endregion

        #region Alignment workflows creation

        /// <summary>
        /// Both alignment workflows share one try block. If the layer workflow throws, the global
        /// one is never built; if the global one throws, the layer workflow is already in the list.
        /// </summary>
        private void CreateAlignmentWorkflows()
        {
            try
            {
                coreWorkflowsList.Add(CreateLayerAlignmentWorkflow());
                coreWorkflowsList.Add(CreateGlobalAlignmentWorkflow());
            }
            catch (Exception ex)
            {
                string msg = "Failed to create the alignment workflows.";
                Log.Error(msg, ex);
                dialogService.ShowUnexpectedError(msg, ex, true);
            }
        }

        /// <summary>
        /// LayerAlignmentWorkflow creates its five steps itself; this method supplies the view
        /// models and then pairs each of those steps with a view. The coarse, drag and fine
        /// alignment view models are the same instances that the global and magnification workflows
        /// bind to, so their views share state.
        /// </summary>
        private LayerAlignmentWorkflow CreateLayerAlignmentWorkflow()
        {
            // Two step view models on the same layer control, both with single alignment,
            // differing only in the prompt: one selects the reference layers, the other the moving
            // layers.
            SelectLayersStepViewModel selectReferenceStepViewModel =
                new SelectLayersStepViewModel(mainWindowViewModel.LayerControlViewModel,
                    application,
                    AlignmentType.Single,
                    Maps.UI.Properties.Resources.CoreWorkflowCreator_CreateLayerAlignmentWorkflow_Select_which_layers_to_perform_alignment_on_by_checking_them_);
            SelectLayersStepViewModel selectMovingStepViewModel =
                new SelectLayersStepViewModel(mainWindowViewModel.LayerControlViewModel,
                    application,
                    AlignmentType.Single,
                    Maps.UI.Properties.Resources.CoreWorkflowCreator_CreateLayerAlignmentWorkflow_Select_which_layers_to_which_needs_to_be_aligned_by_checking_them_);

            // Adapts the viewer control view model to the IViewer the workflow expects; see the
            // nested Viewer class.
            CoreWorkflowCreator.Viewer viewerShim = new Viewer(mainWindowViewModel.ViewerControlViewModel);

            LayerAlignmentWorkflow layerAlignmentWorkflow =
                new LayerAlignmentWorkflow(selectReferenceStepViewModel,
                    selectMovingStepViewModel,
                    mainWindowViewModel.CoarseAlignmentViewModel,
                    mainWindowViewModel.DragAlignmentViewModel,
                    mainWindowViewModel.FineAlignmentViewModel,
                    viewerShim);

            // Relies on Steps yielding at least five steps in this order: reference selection,
            // moving selection, image, drag and fine alignment. With fewer, the indexing throws,
            // which CreateAlignmentWorkflows catches.
            IWorkflowStep[] steps = layerAlignmentWorkflow.Steps.ToArray();
            IWorkflowStep selectFirstStep = steps[0];
            IWorkflowStep selectSecondStep = steps[1];
            IWorkflowStep imageAlignmentStep = steps[2];
            IWorkflowStep dragAlignmentStep = steps[3];
            IWorkflowStep fineAlignmentStep = steps[4];

            SelectLayersStepView selectReferenceStepView = new SelectLayersStepView
            {
                DataContext = selectReferenceStepViewModel
            };

            SelectLayersStepView selectMovingStepView = new SelectLayersStepView
            {
                DataContext = selectMovingStepViewModel
            };

            ImageAlignmentControl imageAlignmentStepView = new ImageAlignmentControl
            {
                DataContext = mainWindowViewModel.CoarseAlignmentViewModel
            };

            DragAlignmentControl dragAlignmentControl = new DragAlignmentControl
            {
                DataContext = mainWindowViewModel.DragAlignmentViewModel
            };

            FineAlignmentControl fineAlignmentStepView = new FineAlignmentControl
            {
                DataContext = mainWindowViewModel.FineAlignmentViewModel
            };

            // Each container keys a view by its step, so pairing the wrong step and view here
            // would show the wrong view when the workflow reaches that step.
            WorkflowStepControlContainer selectFirstContainer =
                new WorkflowStepControlContainer(selectFirstStep, selectReferenceStepView);

            WorkflowStepControlContainer selectSecondContainer =
                new WorkflowStepControlContainer(selectSecondStep, selectMovingStepView);

            WorkflowStepControlContainer imageAlignmentContainer =
                new WorkflowStepControlContainer(imageAlignmentStep, imageAlignmentStepView);

            WorkflowStepControlContainer dragAlignmentContainer =
                new WorkflowStepControlContainer(dragAlignmentStep, dragAlignmentControl);

            WorkflowStepControlContainer fineAlignmentContainer =
                new WorkflowStepControlContainer(fineAlignmentStep, fineAlignmentStepView);

            // Controls are registered before the workflow is returned. If a registration throws,
            // the workflow is not added to the list, although containers registered earlier stay
            // registered.
            uiPopulationService.AddControl(selectFirstContainer);
            uiPopulationService.AddControl(selectSecondContainer);
            uiPopulationService.AddControl(imageAlignmentContainer);
            uiPopulationService.AddControl(dragAlignmentContainer);
            uiPopulationService.AddControl(fineAlignmentContainer);

            return layerAlignmentWorkflow;
        }

        /// <summary>
        /// Unlike the layer workflow, the steps here are plain BaseWorkflowStep instances made by
        /// this method and handed to the workflow, so the same objects key the view containers
        /// below.
        /// </summary>
        private GlobalAlignmentWorkflow CreateGlobalAlignmentWorkflow()
        {
            BaseWorkflowStep multiPointAlignmentStep = new BaseWorkflowStep("Multi-Point Alignment");
            BaseWorkflowStep interactiveAlignmentStep = new BaseWorkflowStep("Interactive Alignment");
            BaseWorkflowStep fineAlignmentStep = new BaseWorkflowStep("Fine Alignment");
            GlobalAlignmentWorkflow globalAlignmentWorkflow =
                new GlobalAlignmentWorkflow(multiPointAlignmentStep, interactiveAlignmentStep, fineAlignmentStep,
                    mainWindowViewModel.CoarseAlignmentViewModel, mainWindowViewModel.DragAlignmentViewModel,
                    mainWindowViewModel.FineAlignmentViewModel);

            ImageAlignmentControl multiPointAlignmentControl =
                new ImageAlignmentControl
                {
                    DataContext = mainWindowViewModel.CoarseAlignmentViewModel,
                };

            DragAlignmentControl interactiveAlignmentControl =
                new DragAlignmentControl
                {
                    DataContext = mainWindowViewModel.DragAlignmentViewModel,
                };

            FineAlignmentControl fineAlignmentControl =
                new FineAlignmentControl
                {
                    DataContext = mainWindowViewModel.FineAlignmentViewModel,
                };

            WorkflowStepControlContainer multiPointAlignmentContainer =
                new WorkflowStepControlContainer(multiPointAlignmentStep, multiPointAlignmentControl);

            WorkflowStepControlContainer interactiveAlignmentContainer =
                new WorkflowStepControlContainer(interactiveAlignmentStep, interactiveAlignmentControl);

            WorkflowStepControlContainer fineAlignmentContainer =
                new WorkflowStepControlContainer(fineAlignmentStep, fineAlignmentControl);

            uiPopulationService.AddControl(multiPointAlignmentContainer);
            uiPopulationService.AddControl(interactiveAlignmentContainer);
            uiPopulationService.AddControl(fineAlignmentContainer);

            return globalAlignmentWorkflow;
        }

        #endregion

        #region Holder Alignment workflow creation

        /// <summary>
        /// Built only when the semi-automated home image capture license option is activated. An
        /// exception while reading the license is caught like any other build failure.
        /// </summary>
        private void CreateHolderAlignmentWorkflow()
        {
            try
            {
                ILicense license = licenseService.GetLicense(LicenseOptionName.SemiAutomatedHomeImageCapture);
                bool isLicensed = license.IsActivated;

                //Only create this workflow if it is licensed.
                if (isLicensed)
                {
                    // Uses the main window's holder alignment view model, the same instance that
                    // the holder initialization workflow receives.
                    HolderAlignmentWorkflow holderAlignmentWorkflow = new HolderAlignmentWorkflow(mainWindowViewModel.HolderAlignmentViewModel);
                    HolderAlignmentStepView holderAlignmentStepView = new HolderAlignmentStepView
                    {
                        DataContext = mainWindowViewModel.HolderAlignmentViewModel
                    };
                    // Keyed by the step the workflow exposes, so the view appears when that step
                    // becomes current.
                    WorkflowStepControlContainer holderAlignmentContainer =
                        new WorkflowStepControlContainer(holderAlignmentWorkflow.HolderAlignmentStep, holderAlignmentStepView);
                    uiPopulationService.AddControl(holderAlignmentContainer);

                    coreWorkflowsList.Add(holderAlignmentWorkflow);
                }
            }
            catch (Exception ex)
            {
                var msg = "Failed to create the holder alignment workflow.";
                Log.Error(msg, ex);
                dialogService.ShowUnexpectedError(msg, ex, true);
            }
        }

        #endregion

        #region Holder Initialization workflow creation

        /// <summary>
        /// Guarded by the same license option as the holder alignment workflow, so the two are
        /// normally both present or both absent.
        /// </summary>
        public void CreateHolderInitialiationWorkflow()
        {
            try
            {
                ILicense license = licenseService.GetLicense(LicenseOptionName.SemiAutomatedHomeImageCapture);
                bool isLicensed = license.IsActivated;

                //Only create this workflow if it is licensed.
                if (isLicensed)
                {
                    // A fresh view model on each call, bound both to the workflow and to its view
                    // so that the two see the same state.
                    HolderInitializationViewModel holderInitVM =
                        new HolderInitializationViewModel(application, mainWindowViewModel);
                    HolderInitializationWorkflow holderInitializationWorkflow = new HolderInitializationWorkflow(holderInitVM, mainWindowViewModel.HolderAlignmentViewModel);
                    HolderInitializationStepView holderInitializationStepView = new HolderInitializationStepView
                    {
                        DataContext = holderInitVM
                    };
                    WorkflowStepControlContainer holderAlignmentContainer =
                        new WorkflowStepControlContainer(holderInitializationWorkflow.HolderInitializationStep, holderInitializationStepView);
                    uiPopulationService.AddControl(holderAlignmentContainer);

                    coreWorkflowsList.Add(holderInitializationWorkflow);
                }
            }
            catch (Exception ex)
            {
                var msg = "Failed to create the holder initialization workflow.";
                Log.Error(msg, ex);
                dialogService.ShowUnexpectedError(msg, ex, true);
            }
        }

        #endregion

        #region Tile Selection workflow creation

        /// <summary>
        /// There is no license check here; the license service is passed to the step view model
        /// instead.
        /// </summary>
        public void CreateTileSelectionWorkflow()
        {
            try
            {
                TileSelectionStepViewModel tileSelectionStepVM =
                    new TileSelectionStepViewModel(selectionService, selectionModeToggle, licenseService);
                TileSelectionWorkflow tileSelectionWorkflow = new TileSelectionWorkflow(tileSelectionStepVM);
                TileSelectionStepView tileSelectionStepView = new TileSelectionStepView
                {
                    DataContext = tileSelectionStepVM
                };
                WorkflowStepControlContainer tileSelectionContainer =
                    new WorkflowStepControlContainer(tileSelectionWorkflow.TileSelectionStep, tileSelectionStepView);
                uiPopulationService.AddControl(tileSelectionContainer);

                coreWorkflowsList.Add(tileSelectionWorkflow);
            }
            catch (Exception ex)
            {
                var msg = "Failed to create the Tile Selection workflow.";
                Log.Error(msg, ex);
                dialogService.ShowUnexpectedError(msg, ex, true);
            }
        }

        #endregion

        #region Magnification Alignment workflow creation

        /// <summary>
        /// Plugins call this through the creator to get a three-step magnification alignment
        /// workflow: layer selection, one-point alignment and fine alignment. The plugin guid and
        /// the persistAlignment callback are passed to the workflow unchanged. The result goes back
        /// to the caller and is not kept in the core list. On any exception the error is logged and
        /// shown and null is returned, so callers must check for null.
        /// </summary>
        public IWorkflow CreateMagnificationWorkflow(Guid pluginGuid, Action<List<ITileLayer>, double, double> persistAlignment)
        {
            try
            {
                BaseWorkflowStep selectLayersStep = new BaseWorkflowStep("Select TEM/STEM Layers");

                BaseWorkflowStep onePointAlignmentStep = new BaseWorkflowStep("One Point Alignment");
                BaseWorkflowStep fineAlignmentStep = new BaseWorkflowStep("Fine Alignment");

                List<IWorkflowStep> steps = new List<IWorkflowStep>
                {
                    selectLayersStep,
                    onePointAlignmentStep,
                    fineAlignmentStep
                };

                // Uses the same prompt text as the layer alignment workflow, but with the Multiple
                // alignment type.
                SelectLayersStepViewModel selectLayersViewModel =
                    new SelectLayersStepViewModel(mainWindowViewModel.LayerControlViewModel,
                        application,
                        AlignmentType.Multiple,
                        Maps.UI.Properties.Resources.CoreWorkflowCreator_CreateLayerAlignmentWorkflow_Select_which_layers_to_perform_alignment_on_by_checking_them_);

                // Passes a list holding only TileLayer as the valid layer types for this
                // selection.
                selectLayersViewModel.ReplaceValidLayerTypes(new List<Type>
                {
                    typeof(TileLayer)
                });

                MagnificationAlignmentWorkflow workflow =
                    new MagnificationAlignmentWorkflow(steps,
                        selectLayersViewModel,
                        mainWindowViewModel.CoarseAlignmentViewModel,
                        mainWindowViewModel.FineAlignmentViewModel,
                        pluginGuid,
                        persistAlignment);

                SelectLayersStepView selectLayersStepView =
                    new SelectLayersStepView
                    {
                        DataContext = selectLayersViewModel
                    };

                ImageAlignmentControl onePointAlignment =
                    new ImageAlignmentControl
                    {
                        DataContext = mainWindowViewModel.CoarseAlignmentViewModel
                    };

                FineAlignmentControl fineAlignment =
                    new FineAlignmentControl
                    {
                        DataContext = mainWindowViewModel.FineAlignmentViewModel
                    };

                // The containers use the steps created above, the same objects the workflow
                // received in its step list.
                WorkflowStepControlContainer selectLayersContainer =
                    new WorkflowStepControlContainer(selectLayersStep, selectLayersStepView);

                WorkflowStepControlContainer imageAlignmentContainer =
                    new WorkflowStepControlContainer(onePointAlignmentStep, onePointAlignment);

                WorkflowStepControlContainer fineAlignmentContainer =
                    new WorkflowStepControlContainer(fineAlignmentStep, fineAlignment);

                uiPopulationService.AddControl(selectLayersContainer);
                uiPopulationService.AddControl(imageAlignmentContainer);
                uiPopulationService.AddControl(fineAlignmentContainer);

                return workflow;
            }
            catch (Exception ex)
            {
                var msg = "Error during creation of the alignment workflow.";
                Log.Error(msg, ex);
                dialogService.ShowUnexpectedError(msg, ex, true);
            }

            return null;
        }

        #endregion

        #region Plugins Workflows

        /// <summary>
        /// Each active plugin gets this creator so it can add its own workflows and step controls;
        /// inactive plugins are skipped. Because the method is public, a second call asks every
        /// active plugin to initialize again.
        /// </summary>
        public void InitializePluginsWorkflows()
        {
            foreach (IPluginFactory pluginFactory in application.PluginContainer.Plugins.Values)
            {
                if (pluginFactory.Active)
                {
                    pluginFactory.InitializeWorkflows(this);
                }
            }
        }

        #endregion
        #region IWorkflowCreator Members

        /// <summary>
        /// Returns the stored list itself, so a later call to a public builder such as
        /// CreateTileSelectionWorkflow appends to the list that callers already hold.
        /// </summary>
        public IEnumerable<IWorkflow> GetWorkflows()
        {
            return coreWorkflowsList;
        }

        #endregion

        /// <summary>
        /// Forwards IViewer requests to the viewer control view model, so the layer alignment
        /// workflow only needs the IViewer interface.
        /// </summary>
        private class Viewer: Workflows.IViewer
        {
            private readonly ViewerControlViewModel viewerControlViewModel;

            public Viewer(ViewerControlViewModel viewerControlViewModel)
            {
                this.viewerControlViewModel = viewerControlViewModel;
            }
            public void CenterOnLayersAndAlignmentPoints(IList<ILayer> layers)
            {
                viewerControlViewModel.CenterOnFovAndAlignmentPts(layers);
            }
        }
    }
}
