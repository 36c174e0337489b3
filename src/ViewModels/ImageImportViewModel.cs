/*
 * Lets the user pick image files and imports them into a layer group through the data import
 * service while a progress dialog tracks the work. ImportImage keeps the running dialog and a
 * linked cancellation source in fields, so Cancel, Open and the application Closing handler can
 * act on the import in flight. The finally block clears both fields. Sending the dialog to the
 * background hides it and sets IsVisible, so a view bound to ProgressContent shows the same
 * progress; OpenCommand brings the dialog back. Failures become log entries and message dialogs
 * chosen by exception type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Maps.Common.EventAggregatorTypes;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.Services.DataImportService.Importers.XLEF;
using Maps.Plugins.ViewModels;
using Maps.UI.ViewModels.ImageImport;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
    public class ImageImportViewModel :
        ViewModelBase
    {
        #region fields

        /// <summary>
        /// Service for import of data.
        /// </summary>
        private IDataImportService dataImportService;

        /// <summary>
        /// The service for schedule work.
        /// </summary>
        private readonly IApplicationService applicationService;

        /// <summary>
        /// The progress dialog.
        /// </summary>
        private IProgressDialogViewModel<IProgressContentViewModel> progressDialog;

        /// <summary>
        /// A source for cancelling the import.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        #endregion

        /// <summary>
        /// Gets or sets the DataImportService
        /// </summary>
        private IDataImportService DataImportService
        {
            get
            {
                // Resolved on first access and cached in the field, so later calls reuse the same
                // service instance.
                return this.dataImportService ??
                    (this.dataImportService = MapsServices.GetService<IDataImportService>());
            }
        }

        /// <summary>
        /// Project service
        /// </summary>
        private IProjectService projectService
        {
            get
            {
                // Unlike DataImportService, this and the following service properties are not
                // cached and are looked up on every access.
                return MapsServices.GetService<IProjectService>();
            }
        }

        /// <summary>
        /// Selection service
        /// </summary>
        private ISelectionService selectionService
        {
            get
            {
                return MapsServices.GetService<ISelectionService>();
            }
        }

        /// <summary>
        /// Layers manger service
        /// </summary>
        private ILayersManagerService layersManagerService
        {
            get
            {
                return MapsServices.GetService<ILayersManagerService>();
            }
        }

        /// <summary>
        /// gets dialog service
        /// </summary>
        private IDialogService dialogService
        {
            get
            {
                return MapsServices.GetService<IDialogService>();
            }
        }

        /// <summary>
        /// command to Open an image
        /// </summary>
        public ICommand OpenCommand { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageImportViewModel"/> class.
        /// </summary>
        /// <param name="applicationService">The application service.</param>
        public ImageImportViewModel(IApplicationService applicationService)
        {
            // Starts hidden; it becomes true only when the user sends the progress dialog to the
            // background.
            this.IsVisible = false;
            this.OpenCommand = new MapsCommand(_ => this.Open(), "OpenCommand");
            this.applicationService = applicationService;
            // Lets the application's closing cancel a running import; OnDispose removes the
            // subscription.
            this.applicationService.Closing += this.ApplicationService_Closing;
        }

        /// <summary>
        /// The Dispose implementation.
        /// </summary>
        /// <param name="disposing">Whether we are currently being disposed.</param>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Removing the handler stops the application service from holding a reference to
                // this instance and from calling Cancel after disposal.
                this.applicationService.Closing -= this.ApplicationService_Closing;
            }

            base.OnDispose(disposing);
        }

        /// <summary>
        /// Imports the image.
        /// </summary>
        public async Task<IList<Guid>> ImportImage(ImporterType priorityImporter = ImporterType.FEI, string initialDirectory = null, string dialogHeader = null)
        {
            var header = dialogHeader ?? "Select images to import";
            // The filters come from the data import service for the requested priority importer,
            // and "tiff" is passed along with them.
            MultipleFilesPromptResults promptResult = DialogService.PromptForOpenMultipleFiles(header, initialDirectory, string.Empty, DataImportService.GetImportFilters(priorityImporter), "tiff");
            // Any result other than Ok returns null before a dialog is created; callers also get
            // null after every handled failure, so null means nothing was imported.
            if (promptResult.Result != MessageDialog.Result.Ok)
            {
                return null;
            }

            this.progressDialog = this.DialogFactoryService.CreateProgressDialog("Importing", "Importing Images...");
            this.progressDialog.IsSendToBackgroundVisible = true;
            // Hides the modal dialog and shows this view model's own progress view instead,
            // leaving the import running.
            this.progressDialog.SendToBackground += (o, e) =>
            {
                this.progressDialog.Hide();
                this.IsVisible = true;
            };
            // Both views share one content view model, so progress reported to the dialog content
            // appears in whichever view is visible.
            this.ProgressContent = this.progressDialog.Content;
            try
            {
                // The linked source is cancelled when either the dialog's own token fires or
                // Cancel() is called, and the importer receives this single token.
                using (
                    this.cancellationTokenSource =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            new[]
                            {
                                this.progressDialog.CancellationToken
                            }))
                {
                    // The dialog is disposed when the import finishes or throws, before any catch
                    // block runs.
                    using (var progress = this.progressDialog)
                    {
                        this.progressDialog.ShowDialog();

                        // Resolved after the dialog is shown; this may create and select a new
                        // layer group.
                        var targetLayer = this.GetTargetLayer();

                        IList<Guid> ret = await this.DataImportService.ImportData(
                            promptResult.SelectedFilenames.ToList(), targetLayer, new ProgressContentTracker(this.progressDialog.Content),
                            this.cancellationTokenSource.Token, ImporterType.XLIF);
                        // Expanded only after a successful import, so the new items are visible in
                        // the layer tree.
                        targetLayer.IsExpanded = true;
                        return ret;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged, with no dialog; execution falls through to the
                // final return null.
                Log.Info("User canceled import of files.");
            }
            catch (XlefFormatImportException f)
            {
                // Gives the plural suffix: two unsupported files give "files", one gives "file".
                var many = f.UnsupportedImportedFiles.Count > 1 ? "s" : string.Empty;
                var messageBuilder = new StringBuilder($"It was not possible to import image data from the selected file{many}:\r\n");
                foreach (var file in f.UnsupportedImportedFiles)
                {
                    messageBuilder.Append("\r\n");
                    messageBuilder.Append(Path.GetFileName(file));
                }
                messageBuilder.Append("\r\n\r\nThe data contains an unsupported image format.");
                // The user message adds the TIF hint. The log entry leaves it out and instead
                // points to the per-file entries logged earlier.
                var message = messageBuilder.ToString() + "\r\nPlease use TIF images as the preferred XLEF data type.";
                Log.Error(messageBuilder.ToString() + " See the list of unsupported XLIFs logged previously.", null);
                this.dialogService.ShowMessage(
                    "Import failed",
                    message,
                    MessageDialog.ButtonPreset.OK,
                    MessageDialog.DialogIcon.Error);
            }
            catch (ImageImportException ex)
            {
                // A cancellation wrapped in ImageImportException is treated like a direct
                // OperationCanceledException: logged, with no dialog.
                if (ex.InnerException is OperationCanceledException)
                {
                    Log.Info("User canceled import of files.");
                }
                else
                {
                    // When FileName is null, "-" is logged in its place.
                    Log.Error(String.Format("Import of image(s) failed ({0})", (object)ex?.FileName ?? "-"), ex);

                    string errorMessage;
                    if (ex?.FileName != null)
                    {
                        // Keeps the text after the last backslash: "C:\data\a.tif" gives "a.tif".
                        // With no backslash, LastIndexOf returns -1, the start becomes 0 and the
                        // whole name is kept.
                        errorMessage =
                            $"It was not possible to import image data from the selected file '{ex?.FileName?.Substring(ex.FileName.LastIndexOf('\\')+1)}'";
                    }
                    else
                    {
                        errorMessage =
                            "It was not possible to import image data from the selected file(s)";
                    }
                    errorMessage += ":\r\n" + ex.Message;

                    // Adds a disk-space hint only when the innermost exception is the specific
                    // imaging COM error checked below.
                    if (IsCodecDiskSpaceException(ex))
                    {
                        errorMessage += "\r\n\r\nImport probably failed due to insufficient disk space. Please clean some data and try the import again.";
                    }

                    this.dialogService.ShowMessage(
                        "Import failed",
                        errorMessage,
                        MessageDialog.ButtonPreset.OK,
                        MessageDialog.DialogIcon.Error);
                }
            }
            catch (Exception ex)
            {
                var message = "Failed to import image.";
                Log.Error(message, ex);
                // Any other exception goes to the generic unexpected-error dialog with its
                // details.
                this.DialogService.ShowUnexpectedError(
                    message,
                    ex,
                    true);
            }
            finally
            {
                // Runs on success too, after the return value is set. Clearing the fields makes
                // Cancel and Open do nothing once the import has ended, and resetting IsVisible
                // hides the background progress view.
                this.cancellationTokenSource = null;
                this.progressDialog = null;
                this.IsVisible = false;
            }
            // Reached only after one of the handled exceptions.
            return null;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the dialog is visible or not.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                // Stored in ViewModelBase's property store under the same key that the setter
                // passes to Set.
                return this.Get<bool>("IsVisible");
            }

            set
            {
                this.Set(value, "IsVisible");
            }

        }

        /// <summary>
        /// Gets or sets the progress content view model
        /// </summary>
        public IProgressContentViewModel ProgressContent
        {
            get
            {
                return this.Get<IProgressContentViewModel>("ProgressContent");
            }

            set
            {
                this.Set(value, "ProgressContent");
            }
        }

        /// <summary>
        /// Gets a value indicating whether an import is in progress or not.
        /// </summary>
        public bool IsImportInProgress { get { return this.DataImportService.ImportInProgress; } }
        /// <summary>
        /// cancels the import.
        /// </summary>
        public void Cancel()
        {
            // Copying to a local guards against the finally block nulling the field between the
            // null check and the Cancel call.
            var cts = this.cancellationTokenSource;
            if (cts != null)
            {
                cts.Cancel();
            }
        }

        /// <summary>
        /// Gets the target layer.
        /// </summary>
        /// <returns>
        /// The <see cref="ILayerGroup"/>.
        /// </returns>
        private ILayerGroup GetTargetLayer()
        {
            // Walks up from the current layer until it reaches a basic layer group, or there is no
            // parent left.
            Rendario.Applications.Perseus.Project.ILayer currentLayer = this.projectService.CurrentProject.CurrentLayer;
            // IsNotBasicLayerGroup returns true for null, because null is not a LayerGroup. The
            // null check is what ends the loop at the top of the tree.
            while (IsNotBasicLayerGroup(currentLayer) && currentLayer != null)
            {
                currentLayer = this.projectService.CurrentProject.FindParentLayer(currentLayer);
            }

            ILayerGroup targetLayer;
            if (currentLayer == null)
            {
                // No suitable ancestor exists, so a new "Imported Data" group is created and
                // selected, which makes it the target.
                targetLayer = this.layersManagerService.CreateLayerGroup("Imported Data", null, false);
                this.selectionService.SelectLayer(targetLayer);
            }
            else
            {
                // Wraps the found Perseus layer in an adapter. The "as" cast yields null if the
                // adapter is not an ILayerGroup.
                targetLayer = Adapters.CreateAdapter(currentLayer) as ILayerGroup;
            }

            return targetLayer;
        }

        /// <summary>
        /// Checks whether the layer is not a basic layer group - should not contain any data
        /// </summary>
        /// <param name="layer">the layer to check</param>
        /// <returns>true\false</returns>
        private bool IsNotBasicLayerGroup(
            Rendario.Applications.Perseus.Project.ILayer layer)
        {
            // A layer counts as basic only if it is a LayerGroup and none of the listed
            // data-holding layer types. Anything else, including null, makes this return true.
            return
                !(layer is LayerGroup) ||
                (layer is LargeImageLayer) ||
                (layer is TileLayer) ||
                (layer is ImageLayer) ||
                (layer is AnnotationLayer) ||
                (layer is HolderLayer) ||
                (layer is HolderFiducialLayer) ||
                (layer is HolderOutlineLayer);
        }

        /// <summary>
        /// Reports whether the innermost exception in the chain is a COMException carrying the
        /// imaging codec wrong-state HRESULT.
        /// </summary>
        private bool IsCodecDiskSpaceException(Exception exception)
        {
            // Follows InnerException to the deepest cause, because the COM error arrives wrapped
            // in ImageImportException.
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }

            var comException = exception as COMException;
            if (comException != null)
            {
                const uint WINCODEC_ERR_WRONGSTATE = 0x88982F04;
                // HResult is an int, so it is cast to uint before the comparison with the unsigned
                // constant.
                return ((uint)comException.HResult == WINCODEC_ERR_WRONGSTATE);
            }

            return false;
        }

        /// <summary>
        /// Handles the closing of the application - cancels the import if it's still in progress.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplicationService_Closing(object sender, EventArgs e)
        {
            // Cancels through Cancel, which does nothing when no import is running.
            this.Cancel();
        }

        /// <summary>
        /// Opens the progress dialog.
        /// </summary>
        private void Open()
        {
            // Reverses send-to-background: hides the inline progress view and shows the dialog
            // again, but only while an import still holds it.
            this.IsVisible = false;
            if (this.progressDialog != null)
            {
                this.progressDialog.ShowDialog();
            }
        }
    }
}
