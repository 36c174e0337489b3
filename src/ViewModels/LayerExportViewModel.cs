/*
 * Lets the user choose a target project, either an existing one from the project history or a
 * newly created one, and copies a stored list of layers into it on a BackgroundWorker.
 * ExportLayers stores the layers and asks for the selection view; the user's choice then arrives
 * at OpenSelectedProject or NewProject, and each of these starts a worker. The worker saves the
 * current project, settles on targetProject and calls the layer export service. Its completion
 * handler reads the shared exportException and exportResult fields. Cancelling in the progress
 * dialog raises Cancel, which cancels exportCancellation while an export is running.
 */
namespace Maps.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using Rendario.Applications.Perseus.Project;
    using Maps.Common.Services;
    using Maps.Plugins.Data;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.DataStructures;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
    using Maps.Plugins.Services;
    using Maps.Plugins.ViewModels;
    using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons;
    using ILayer = Rendario.Applications.Perseus.Project.ILayer;

    /// <summary>
    /// Project export window view model.
    /// </summary>
    public class LayerExportViewModel : OpenProjectViewModel
    {
        /// <summary>
        /// Holds a private copy made by ExportLayers, which the worker reads when building the
        /// adapters it passes to the export service.
        /// </summary>
        private List<ILayer> layersToExport;
        /// <summary>
        /// Is non-null only while ExportLayersToProject runs inside the using block, so a cancel
        /// request made before or after that window has no effect.
        /// </summary>
        private CancellationTokenSource exportCancellation;
        /// <summary>
        /// NewProject sets this on the calling thread, while ExportToOpenedProjectInternal sets it
        /// on the worker thread.
        /// </summary>
        private PerseusProject targetProject;
        /// <summary>
        /// The worker writes this field and the completion handler reads it; a non-null
        /// exportException is checked first and takes precedence over it.
        /// </summary>
        private ExportLayersResult exportResult;
        private Exception exportException;
        private string currentActivityDesription;
        /// <summary>
        /// Stores the last whole percentage sent to the progress dialog, so that fractional changes
        /// within the same integer are not forwarded.
        /// </summary>
        private int percentage;
        private IProgressDialogViewModel<IProgressContentViewModel> progressDialog;

        /// <summary>
        /// Both services are looked up on each access rather than cached.
        /// </summary>
        private IWorkflowService workflowService => MapsServices.GetService<IWorkflowService>();

        private ILayerExportService layerExportService => MapsServices.GetService<ILayerExportService>();

        /// <summary>
        /// Creation of the layer export view model.
        /// </summary>
        /// <returns>New view model.</returns>
        public static LayerExportViewModel CreateLayerExportViewModel()
        {
            var viewModel = new LayerExportViewModel(ProjectHelperViewModel.ProjectHistoryViewModel);
            viewModel.Initialize();

            return viewModel;
        }

        /// <summary>
        /// Construction of layer export view model.
        /// </summary>
        /// <param name="projectHistoryViewModel">Project history view model.</param>
        /// <exception cref="ArgumentNullException">
        /// Project history view model must not be null.
        /// </exception>
        private LayerExportViewModel(ProjectHistoryViewModel projectHistoryViewModel)
            : base(projectHistoryViewModel)
        {
            WindowCaption = "ProjectSelection.Title";
            SelectionModeOnly = true;

            // This handler is detached again in OnDispose.
            Cancel += LayerExportViewModel_Cancel;
        }

        /// <summary>
        /// Requests exporting layers into another project.
        /// </summary>
        /// <param name="layersToExport">Layers to export.</param>
        public void ExportLayers(List<ILayer> layersToExport)
        {
            // Copying the list means later changes the caller makes to its own list do not change
            // what gets exported.
            this.layersToExport = new List<ILayer>(layersToExport);
            // Only shows the project selection view; the export starts once the user picks or
            // creates a target project.
            OnRequestShowOpenProject(this);
        }

        /// <summary>
        /// Gets or sets the current activity description.
        /// </summary>
        public string CurrentActivityDescription
        {
            get => currentActivityDesription;
            set
            {
                if (currentActivityDesription != value)
                {
                    currentActivityDesription = value;
                    OnPropertyChanged(nameof(CurrentActivityDescription));
                }
            }
        }

        /// <summary>
        /// Occurs when the export is canceled.
        /// </summary>
        public event EventHandler Cancel;

        /// <summary>
        /// Create a new project export.
        /// </summary>
        protected override void NewProject()
        {
            // Resetting this stops a target from an earlier run from being exported into when
            // creation is abandoned or fails, and the check after the try block relies on it.
            targetProject = null;
            try
            {
                // The selection view is closed before the new-project dialog is shown.
                this.CloseView();
                var newProject = new NewProjectExportViewModel(this);
                this.OnRequestShowNewProject(newProject);

                // If the user does not create a project, the method returns without exporting, and
                // the finally block still clears ProjectName.
                if (newProject.IsNewProjectCreated)
                {
                    targetProject = this.projectService.NewProject(
                        newProject.ProjectName,
                        newProject.ProjectDescription,
                        newProject.ProjectDataFolder,
                        Guid.Empty);

                    // New project has to contain no layers. Clear the defaults.
                    targetProject.LayerGroups.Clear();
                    // The new, emptied project is saved before any layers are exported into it.
                    this.projectService.SaveProject(targetProject, true);
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                this.HandleExceptionIfAny("Failed to create a new project", ex);
                return;
            }
            finally
            {
                // Runs on every path, including both early returns.
                ProjectName = string.Empty;
            }

            if (targetProject != null)
            {
                // The export runs off the calling thread, and the shared completion handler closes
                // the progress dialog and reports the outcome.
                var workerThread = new BackgroundWorker();
                workerThread.DoWork += this.ExportToNewProjectInternal;
                workerThread.RunWorkerCompleted += this.workerThread_RunWorkerCompletedAsync;
                workerThread.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Exports layers into the selected project in current instance.
        /// </summary>
        protected override void OpenSelectedProject()
        {
            // A project click reaches this without the command's selection check, so nothing is
            // exported when no project is selected.
            var projectToExportInto = ProjectHistoryViewModel.SelectedProject?.Data.Guid;
            // A missing selection returns here, before any dialog is shown or any project is read.
            if (!projectToExportInto.HasValue)
            {
                return;
            }

            // Exporting into the project that is currently open is refused with a warning, and the
            // selection view stays open.
            var actualProject = this.projectService.CurrentProject.Guid;
            if (projectToExportInto.HasValue && projectToExportInto.Value == actualProject)
            {
                // This is not possible, because the main Perseus binary has opened the project.
                DialogService.ShowMessage(
                    "Unable to export layers",
                    "It is not possible to export layers to the current project. Select another project.",
                    ButtonPreset.Ok,
                    DialogIcon.Warning);
                return;
            }

            // The selection view is closed before the confirmation dialog, so cancelling here ends
            // the whole export request.
            this.CloseView();

            var dialog = DialogFactoryService.CreateSimpleMessageBoxDialog(
                "Export layers to " + this.ProjectHistoryViewModel.SelectedProject.Data.DisplayName + "?",
                "Do you want to export the selected layers to project '" + this.ProjectHistoryViewModel.SelectedProject.Data.DisplayName + "'? This will modify the project.",
                ButtonPreset.OkCancel,
                DialogIcon.Question);
            // Relabels the default and cancel buttons of the OkCancel preset; Single expects
            // exactly one button of each kind.
            dialog.Buttons.Single(button => button.IsDefault).Text = "Export layers";
            dialog.Buttons.Single(button => button.IsCancel).Text = "Cancel";
            dialog.ShowDialog();
            // Any result other than Ok, including closing the dialog, stops here and exports
            // nothing.
            if (dialog.Result != Result.Ok)
            {
                return;
            }

            var workerThread = new BackgroundWorker();
            workerThread.DoWork += this.ExportToOpenedProjectInternal;
            workerThread.RunWorkerCompleted += this.workerThread_RunWorkerCompletedAsync;
            workerThread.RunWorkerAsync();
        }

        /// <summary>
        /// Updates the project selection commands.
        /// </summary>
        protected override void UpdateCommands()
        {
            // The base class sets the commands first, and this override then turns off deletion
            // and import, which are not offered when choosing an export target.
            base.UpdateCommands();

            CanDeleteProject = false;
            DeleteProjectCommand?.RaiseCanExecuteChanged();

            ShowImportProjectEnabled = false;
            ShowImportProjectVisible = false;
        }

        private void ExportToNewProjectInternal(object sender, DoWorkEventArgs e)
        {
            // Clearing both fields first stops the completion handler from reporting the outcome
            // of a previous run.
            exportResult = null;
            exportException = null;

            // The progress dialog is created and shown from the worker thread. Its cancellation
            // token raises Cancel, which in turn cancels exportCancellation.
            progressDialog = DialogFactoryService.CreateProgressDialog("Exporting layers", "Saving current project...");
            progressDialog.CancellationToken.Register(() => Cancel?.Invoke(this, EventArgs.Empty));
            progressDialog.ShowDialog();

            try
            {
                // The current project is saved before exporting. If saving fails, the error is
                // stored and the export is skipped.
                projectService.SaveProject();
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown while trying to save project.", ex);
                exportException = ex;
                return;
            }

            progressDialog.Content.Caption = "Exporting layers...";

            try
            {
                // Each layer is wrapped in an adapter, because the export service works on
                // adapters rather than on the project's own types.
                var layers = layersToExport.Select(l => Adapters.CreateAdapter(l)).ToList();

                // The using block disposes the token source when the export returns or throws, and
                // the finally block nulls the field so that later Cancel events do nothing.
                using (exportCancellation = new CancellationTokenSource())
                {
                    // Export the selected layers.
                    exportResult = layerExportService.ExportLayersToProject(Adapters.CreateAdapter(targetProject), layers, ExportProgressChanged,
                        ExportActivityChanged, exportCancellation.Token);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown while exporting layers.", ex);
                exportException = ex;
            }
            finally
            {
                exportCancellation = null;
            }
        }

        private void ExportToOpenedProjectInternal(object sender, DoWorkEventArgs e)
        {
            exportResult = null;
            exportException = null;

            // Apart from reading the target project from disk, this follows the same steps as
            // ExportToNewProjectInternal.
            progressDialog = DialogFactoryService.CreateProgressDialog("Exporting layers", "Saving current project...");
            progressDialog.CancellationToken.Register(() => Cancel?.Invoke(this, EventArgs.Empty));
            progressDialog.ShowDialog();

            try
            {
                projectService.SaveProject();
            }
            catch (Exception ex)
            {
                Log.Error("Ecxeption thrown while trying to save project.", ex);
                exportException = ex;
                return;
            }

            progressDialog.Content.Caption = "Exporting layers...";

            try
            {
                // The target project is loaded from the file system location of the selected
                // history entry.
                targetProject = this.projectService.ReadProject(ProjectHistoryViewModel.SelectedProject.Data.FileSystemLocation);
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown while opening a project.", ex);
                // The read failure is wrapped with a readable prefix, and the original exception
                // is kept as the inner exception.
                exportException = new Exception("The target project could not be opened:\r\n" + ex.Message, ex);
                return;
            }

            try
            {
                var layers = layersToExport.Select(l => Adapters.CreateAdapter(l)).ToList();

                using (exportCancellation = new CancellationTokenSource())
                {
                    // Export the selected layers.
                    exportResult = layerExportService.ExportLayersToProject(Adapters.CreateAdapter(targetProject), layers, ExportProgressChanged,
                        ExportActivityChanged, exportCancellation.Token);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown while exporting layers.", ex);
                exportException = ex;
            }
            finally
            {
                exportCancellation = null;
            }
        }

        /// <summary>
        /// This handler is async void, so an exception from OpenProject is caught inside it rather
        /// than left to escape.
        /// </summary>
        private async void workerThread_RunWorkerCompletedAsync(object sender, RunWorkerCompletedEventArgs e)
        {
            (sender as BackgroundWorker)?.Dispose();
            // The progress dialog is closed before any message is shown.
            progressDialog?.Close();

            // A stored exception is reported first; otherwise the export state decides whether to
            // offer opening the target, report a failure or stay silent.
            if (exportException != null)
            {
                this.dialogService.ShowUnexpectedError("Cannot export the layers", exportException);
            }
            else if (exportResult.Result == ExportLayersResult.ExportState.ExportSuccessful)
            {
                // The workflow notice is added only while a workflow is running, with a line break
                // on each side, and it is placed between "Export successful." and the question.
                var workflowMessage = workflowService.WorkflowInProgress ? Environment.NewLine + "A workflow is in progress. Opening the target project will cancel out of the workflow." + Environment.NewLine : "";
                var message = $"Export successful. {workflowMessage}What would you like to do with the target project ?";

                // Builds the dialog from a preset and then adds three labelled buttons for the
                // three choices offered.
                var dialog = MapsServices.GetService<IDialogFactoryService>().CreateSimpleMessageBoxDialog("Export successfull", message, ButtonPreset.YesNoOpenInViewerCancel, DialogIcon.Information);

                dialog.Buttons.Add(new ButtonViewModel(dialog.YesCommand) { Text = "Open in current instance" });

                // The command sets the dialog result before closing, so the check made after
                // ShowCustomDialog sees OpenInOfflineViewer.
                var openInOfflineViewer = new MapsCommand((_) =>
                {
                    dialog.Result = Result.OpenInOfflineViewer;
                    dialog.Close();
                }, "openInOfflineViewerCommand");

                dialog.Buttons.Add(new ButtonViewModel(openInOfflineViewer) { Text = "Open in Offlline Viewer" });

                dialog.Buttons.Add(new ButtonViewModel(dialog.NoCommand) { Text = "Do not open" });

                this.DialogService.ShowCustomDialog(dialog);

                // The result is read after ShowCustomDialog returns, and it selects one of the
                // open actions below.
                var result = dialog.Result;

                if (result == Result.Ok)
                {
                    // The running workflow is ended before the project is opened, as the success
                    // message warned.
                    if (workflowService.WorkflowInProgress)
                    {
                        workflowService.EndWorkflow(true);
                    }

                    try
                    {
                        // Opens the location stored in the export result rather than the location
                        // of the history entry.
                        await this.OpenProject(exportResult.TargetProject.FileSystemLocation);
                    }
                    catch (Exception ex)
                    {
                        this.HandleExceptionIfAny("Project for export cannot be opened", ex);
                    }
                }
                else if (result == Result.OpenInOfflineViewer)
                {
                    OpenProjectInOffline(exportResult.TargetProject.FileSystemLocation);
                }
            }
            else if (exportResult.Result != ExportLayersResult.ExportState.Cancelled)
            {
                // A failed export is reported with the exception held by the result; a Cancelled
                // state shows no message.
                this.dialogService.ShowUnexpectedError("Export of layers failed:", exportResult.Exception);
            }
        }

        private void LayerExportViewModel_Cancel(object sender, EventArgs e)
        {
            // The null check covers cancel requests that arrive when no export is in progress.
            exportCancellation?.Cancel();
        }

        private void ExportProgressChanged(double progress)
        {
            // The cast truncates the value. For example, 42.7 sends 42, a later 42.9 sends
            // nothing, and 43.1 sends 43.
            if (progressDialog != null && percentage != (int)progress)
            {
                percentage = (int)progress;
                progressDialog.Content.UpdateProgress(percentage);
            }
        }

        private void ExportActivityChanged(string activityDescription)
        {
            // The property is set through Synchronize, which raises PropertyChanged, and the
            // dialog description is then copied from that property.
            Synchronize(() =>
            {
                CurrentActivityDescription = activityDescription;
            });

            if (progressDialog != null)
            {
                progressDialog.Content.Description = CurrentActivityDescription;
            }
        }

        /// <summary>
        /// Disposes all allocated resources.
        /// </summary>
        /// <param name="disposing">Indicates whether managed resources should be disposed.</param>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Detaches the handler added in the constructor and disposes the token source if
                // an export still holds one.
                Cancel -= LayerExportViewModel_Cancel;

                exportCancellation?.Dispose();
                exportCancellation = null;
            }

            // The base class cleanup runs last, after this class has released its own resources.
            base.OnDispose(disposing);
        }
    }
}
