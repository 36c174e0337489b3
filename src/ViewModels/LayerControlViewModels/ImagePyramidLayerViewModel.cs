/*
 * Adds pyramid-specific controls to an image layer entry: plane and time-frame selection passed
 * straight to the layer, a MIP creation command borrowed from the root view model, and saving the
 * pyramid image to a file. SaveImageToFile collects options in a dialog. It then either renders
 * the image in memory through SavePlainTiff, or runs a SaveImageToFileSaver with a progress dialog
 * for large non-TIFF output. Both paths end by offering a popup that opens the saved file, and any
 * exception during the save is logged and shown as an error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.UI.Views.Utilities;
using Maps.Plugins.Services;
using Maps.Plugins.Interfaces.Services.NotificationPopupService;

using Size = System.Drawing.Size;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public class ImagePyramidLayerViewModel : ImageLayerViewModelBase
    {
        /// <summary>
        /// Services are looked up once per instance, when the field initialisers run before the
        /// constructor body.
        /// </summary>
        private IImagePyramidManager imagePyramidManager = MapsServices.GetService<IImagePyramidManager>();
        private IProjectService projectInfo = MapsServices.GetService<IProjectService>();
        private IDialogFactoryService dialogFactoryService = MapsServices.GetService<IDialogFactoryService>();


        public ImagePyramidLayer ImagePyramidLayer { get; private set; }

        public int CurrentPlane
        {
            get { return ImagePyramidLayer.CurrentPlane; }
            set { ImagePyramidLayer.CurrentPlane = value; }
        }

        public int CurrentTimeFrame
        {
            get { return ImagePyramidLayer.CurrentTimeFrame; }
            set { ImagePyramidLayer.CurrentTimeFrame = value; }
        }

        public int NumPlanes
        {
            get { return ImagePyramidLayer.NumPlanes; }
        }

        public int NumTimeFrames
        {
            get { return ImagePyramidLayer.NumTimeFrames; }
        }

        /// <summary>
        /// Read through the root each time; this entry owns no MIP command of its own.
        /// </summary>
        public IMapsCommand CreateMipLayerCommand => LayerControlViewModel.ViewerControlViewModel.Root.MipViewModel.CreateMipLayerCommand;

        public IMapsCommand SaveImageToFileCommand { get; private set; }

        public ImagePyramidLayerViewModel(LayerControlViewModel layerControlViewModel, ImagePyramidLayer layer) :
            base(layerControlViewModel, layer)
        {
            this.ImagePyramidLayer = layer;
            this.SaveImageToFileCommand = new MapsCommand(_ => SaveImageToFile(), "SaveImageToFileCommand");

            Refresh();
        }

        public override sealed void Refresh()
        {
            base.Refresh();
            // Asks the shared MIP command to re-evaluate CanExecute after each refresh, queued on
            // the dispatcher rather than run inline.
            DispatcherService.BeginInvoke(() => CreateMipLayerCommand.RaiseCanExecuteChanged());
        }

        void SaveImageToFile()
        {
            try
            {
                // The pyramid parameters supply the full image width and physical size, which seed
                // the options dialog along with a default file name in the project folder that
                // does not yet exist.
                var pyramidParameters = imagePyramidManager.GetPyramidParameters(this.ImagePyramidLayer.Guid);

                var saveImageViewModel = new SaveImageSelectionViewModel(GetUniqueFileName(this.projectInfo.CurrentProject.FileSystemLocation, "image"), pyramidParameters.ImageSize.Width, pyramidParameters.PhysicalSize);

                if (this.ImagePyramidLayer.TransformHistory.Count > 0)
                {
                    // Set scale bar based on current resulting transform scale
                    var mat = this.ImagePyramidLayer.TransformHistory.Aggregate();
                    double sx = mat.GetXScaleComponent();
                    double sy = mat.GetYScaleComponent();

                    // don't bother if its less than 5 percent
                    double epsilon = 0.05;
                    // Only a scale that is off by more than 5 percent on either axis is passed on:
                    // sx 1.03 with sy 0.98 leaves the dialog unchanged, while sx 1.10 with sy 1.0
                    // sets both scales.
                    if ((Math.Abs(sx - 1) > epsilon) || (Math.Abs(sy - 1) > epsilon))
                    {
                        saveImageViewModel.SetAlignmentScale(sx, sy);
                    }
                }

                var dialog = MapsServices.GetService<IDialogFactoryService>().CreateCustomContentDialog(
                                    "Save Selection Options",
                                     saveImageViewModel,
                                    ButtonPreset.OkCancel,
                                    HorizontalAlignment.Right,
                                    true);

                dialog.AddCustomButton("OK", saveImageViewModel.OKCommand, isDefault: true, updateCanExecuteOnParentChange: false, identifier: "MapsUIMapsUIIdentifiersDialogOkButton");
                dialog.AddCustomButton("Cancel", dialog.CancelCommand, isCancel: true, identifier: "MapsUIMapsUIIdentifiersDialogCancelButton");

                dialog.ShowDialog();

                // Only an Ok result stored in the options view model continues to the save; any
                // other result writes nothing.
                if (saveImageViewModel.Result == Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
                {
                    // The saver is built from the chosen file, size, scale-bar choice and pixel
                    // size, and the using block disposes it once either save path returns.
                    using (var saverProcess = new SaveImageToFileSaver(this.ImagePyramidLayer.Guid, saveImageViewModel.Filename, new Size(saveImageViewModel.ImageWidth, saveImageViewModel.ImageHeight), saveImageViewModel.AddScaleBar, saveImageViewModel.PixelSize.RawValue))
                    {
                        if (saveImageViewModel.ImageFormat == ImageFormat.Tiff)
                        {
                            SavePlainTiff(saveImageViewModel, saverProcess);
                        }
                        else
                        {
                            // Non-TIFF output that fits within one base tile in both width and
                            // height is still written in memory by SavePlainTiff; if either side
                            // exceeds the tile size, the saver's own Run path with progress is
                            // used instead.
                            if (saveImageViewModel.ImageWidth <= saverProcess.baseTileSize && saveImageViewModel.ImageHeight <= saverProcess.baseTileSize)
                            {
                                SavePlainTiff(saveImageViewModel, saverProcess);
                            }
                            else
                            {
                                var progressDialog = dialogFactoryService.CreateProgressDialog("Save", "Saving to " + Path.GetFileName(saveImageViewModel.Filename));
                                // Cancelling the progress dialog cancels the saver.
                                progressDialog.CancellationToken.Register(() => saverProcess.Cancel());

                                // The progress dialog appears only once the saver reports that it
                                // has started.
                                saverProcess.Started += (a, b) => { progressDialog.ShowDialog(); };

                                saverProcess.ProgressChanged += (s, e) =>
                                {
                                    // Once the saver is marked cancelled, progress updates stop
                                    // and Cancel is repeated on each further report.
                                    if (saverProcess.Cancelled)
                                    {
                                        saverProcess.Cancel();
                                        return;
                                    }

                                    progressDialog.Content.Progress = e.ProgressPercentage;
                                };

                                // Finishing always closes the progress dialog, but the open-file
                                // popup is offered only when the save was not cancelled.
                                saverProcess.Finished += (a, b) => 
                                {
                                    progressDialog.Close();
                                    if (!saverProcess.Cancelled)
                                    {
                                        OpenImagePopUp(saveImageViewModel.Filename);
                                    }
                                };
                                saverProcess.Run();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from the dialog, the parameter lookup or either save path end up here;
                // they are logged and shown to the user instead of escaping the command.
                string title = "Couldn't save image";
                Log.Error(title, e);
                DialogService.ShowUnexpectedError(title, e, eventLog: true);
            }
        }

        /// <summary>
        /// Starts at baseFileName_001.tif and counts up until no file with that name exists in
        /// projectFolder, then returns the full path; with image_001.tif and image_002.tif present,
        /// it returns projectFolder/image_003.tif. The D3 format pads to three digits, so past 999
        /// the names grow to four digits.
        /// </summary>
        string GetUniqueFileName(string projectFolder, string baseFileName)
        {
            string filename = baseFileName + "_001.tif";
            int counter = 1;
            Path.Combine(projectFolder, filename);

            while (File.Exists(Path.Combine(projectFolder, filename)))
            {
                counter++;
                filename = string.Format("{0}_{1:D3}.tif", baseFileName, counter);
            }

            return Path.Combine(projectFolder, filename);
        }

        /// <summary>
        /// Process.Start lets the system open the file with its associated program; a failure is
        /// shown in an error message and logged rather than thrown, since this runs from the
        /// popup's click callback.
        /// </summary>
        private void OpenImage(string targetFilename)
        {
            try
            {
                System.Diagnostics.Process.Start(targetFilename);
            }
            catch (Exception ex)
            {
                DialogService.ShowMessage("Open Image Failed", ex.Message, ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
                Log.Error("Error opening screenshot image from the notification popup", ex);
            }

        }

        void OpenImagePopUp(string filename)
        {
            // The popup's click action captures the file name and opens it later through
            // OpenImage.
            var notificationService = MapsServices.GetService<INotificationPopupService>();
            notificationService.Show("Image saved", "Image saved", "Click to open", () => OpenImage(filename));
        }

        /// <summary>
        /// Renders the whole image in memory, adds the scale bar at the bottom right if chosen, and
        /// saves it as a TIFF, the only format the save dialog offers.
        /// </summary>
        void SavePlainTiff(SaveImageSelectionViewModel saveImageSelectionViewModel, SaveImageToFileSaver saverProcess)
        {
            var imageSize = new Size(saveImageSelectionViewModel.ImageWidth, saveImageSelectionViewModel.ImageHeight);

            // The whole image at the chosen size is held in memory here, and the finally block
            // disposes it whether or not drawing or saving fails.
            Image image = saverProcess.GetPyramidImage(this.ImagePyramidLayer.Guid, imageSize);
            try
            {
                if (saveImageSelectionViewModel.AddScaleBar)
                {
                    // Scale bar dimensions are derived from the output size and the chosen pixel
                    // size before drawing.
                    var scaleBarProperties = ScalebarHelper.CalculateScalebarProperties(imageSize, saveImageSelectionViewModel.PixelSize.RawValue, true);

                    ScalebarHelper.DrawScalebar(image, scaleBarProperties, scaleBarProperties.GetScalebarBRRectangleInImage(image.Size).Location);
                }
                image.Save(saveImageSelectionViewModel.Filename, System.Drawing.Imaging.ImageFormat.Tiff);
                // The popup is offered only after Save returns without throwing; a failure skips
                // it and reaches the caller's catch.
                OpenImagePopUp(saveImageSelectionViewModel.Filename);
            }
            finally 
            {
                image?.Dispose();
            }
        }

    }
}
