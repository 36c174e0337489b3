/*
 * Backs a dialog where the user picks the width, pixel size, format and target file for saving an
 * image selection. A SaveImageCalculationHelper built from the physical size keeps width, height
 * and pixel size consistent. Each accepted edit is written to the helper, and
 * CalculationValuesUpdated copies the results back, revalidates and raises change notifications.
 * Validation messages sit in a dictionary keyed by property name; it feeds the IDataErrorInfo
 * indexer and enables the OK command only when empty. Plain Tiff output is capped at
 * maxImageSizePx pixels, and going over it prompts the user to switch to tiled Tiff or shrink the
 * width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.UI.ViewModels.Utility;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Commands;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using Maps.Common.Services;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
    public class SaveImageSelectionViewModel : DialogViewModel, IDataErrorInfo
    {
        private readonly SaveImageCalculationHelper calculationHelper;

        /// <summary>
        /// Set only by SetAlignmentScale; once true, the physical sizes and the pixel size use the
        /// helper's aligned values.
        /// </summary>
        private bool isAlignedImage;

        /// <summary>
        /// Holds the text as typed, which may be invalid; the helper keeps the last valid width.
        /// </summary>
        private string textImageWidth;

        private bool addScaleBar = true;
        private bool isScaleBarVisible = true;

        private bool selectFileEnabled = true;

        private ImageFormat imageFormat = ImageFormat.Tiff;

        private string filename = string.Empty;

        /// <summary>
        /// Like textImageWidth, may hold a rejected value, while the helper keeps the last accepted
        /// one.
        /// </summary>
        private Length pixelSize;

        private readonly int fullResolutionWidth;

        private string title = string.Empty;

        /// <summary>
        /// Holds at most one message per property name; an empty dictionary is what enables OK.
        /// </summary>
        private readonly ObservableDictionary<string, string> errors = new ObservableDictionary<string, string>();

        public bool IsAlignedImage
        {
            get
            {
                return isAlignedImage;
            }
        }

        public Length PhysicalWidth
        {
            get
            {
                return IsAlignedImage ? calculationHelper.AlignedPhysicalWidth : calculationHelper.PhysicalWidth;
            }
        }


        public Length PhysicalHeight
        {
            get
            {
                return IsAlignedImage ? calculationHelper.AlignedPhysicalHeight : calculationHelper.PhysicalHeight;
            }
        }
        public double AspectRatio
        {
            get
            {
                return calculationHelper.AspectRatio;
            }
        }

        public string TextImageWidth
        {
            get
            {
                return textImageWidth;
            }
            set
            {
                // Invalid text is still stored and shown with its error, but the helper keeps its
                // old width; ValidateTextImageWidth passes only values from 1 to int.MaxValue, so
                // int.Parse gets an in-range number.
                if ( textImageWidth != value )
                {
                    textImageWidth = value;

                    if ( ValidateTextImageWidth(value) )
                    {
                        var newWidth = int.Parse(value);
                        calculationHelper.ImageWidth = newWidth;
                        CalculationValuesUpdated();
                    }

                    // Raised even when the value was rejected, because the error set changed
                    // either way.
                    OKCommand.RaiseCanExecuteChanged();
                }
            }
        }
        public int ImageWidth
        {
            get
            {
                return calculationHelper.ImageWidth;
            }
        }
        public int ImageHeight
        {
            get
            {
                return calculationHelper.ImageHeight;
            }
        }

        public Length PixelSize
        {
            get
            {
                return pixelSize;
            }
            set
            {
                if ( value != pixelSize )
                {
                    pixelSize = value;

                    if ( ValidatePixelSize(value) )
                    {
                        // An aligned image stores the entered value as the aligned pixel width
                        // instead of the plain pixel size.
                        if ( IsAlignedImage )
                        {
                            calculationHelper.AlignedPixelWidth = value;
                        }
                        else
                        {
                            calculationHelper.PixelSize = value;
                        }

                        CalculationValuesUpdated();
                    }
                    OKCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Writes the backing fields directly instead of going through the setters, so their
        /// validation and change checks do not run again. Notifications are raised by hand.
        /// VerifyTiffSize comes last and may shrink the width and call back into this method.
        /// </summary>
        private void CalculationValuesUpdated()
        {
            textImageWidth = calculationHelper.ImageWidth.ToString();
            pixelSize = IsAlignedImage ? calculationHelper.AlignedPixelWidth : calculationHelper.PixelSize;

            RevalidateAll();

            OnPropertyChanged("TextImageWidth");
            OnPropertyChanged("ImageHeight");
            OnPropertyChanged("PixelSize");

            VerifyTiffSize();
        }

        /// <summary>
        /// Alignment scale is given when the scale is from aligned image - this influences the pixel size calculations
        /// </summary>
        public void SetAlignmentScale(double scaleX, double scaleY)
        {
            // The flag is set first so that CalculationValuesUpdated reads the aligned pixel
            // width.
            isAlignedImage = true;
            calculationHelper.AlignmentScaleX = scaleX;
            calculationHelper.AlignmentScaleY = scaleY;
            CalculationValuesUpdated();
        }

        public bool UseFullResolutionEnabled
        {
            get
            {
                return true;
            }
        }

        public IMapsCommand UseFullResolutionCommand { get; }

        /// <summary>
        /// Restores the width passed to the constructor.
        /// </summary>
        private void UseFullResolution()
        {
            calculationHelper.ImageWidth = fullResolutionWidth;

            // Intentionally not updating pixel size - reduce width only
            CalculationValuesUpdated();
        }

        public ulong ImageSizePx
        {
            get
            {
                // Both factors are widened before multiplying so that large images do not overflow
                // int.
                return (ulong)ImageHeight * (ulong)ImageWidth;
            }
        }

        private const int PixelWidth = 4;

        /// <summary>
        /// Equals 536,870,912 pixels, which PromptForTiffTooLarge's 1024-based units show as 0.5
        /// gigapixel.
        /// </summary>
        private const ulong maxImageSizePx = (4 * 1024 * 1024 * 128);    // Pixelwidth for 4 bytes = 4 * 1024 * 1024 * 128
        /// <summary>
        /// Maximum image size in pixels - 
        /// </summary>
        public ulong MaxImageSizePx { get { return maxImageSizePx; } }

        public bool AddScaleBar
        {
            get { return addScaleBar; }
            set
            {
                if (addScaleBar != value)
                {
                    addScaleBar = value;
                    OnPropertyChanged("AddScaleBar");
                }
            }
        }

        /// <summary>
        /// Setting either value also clears AddScaleBar.
        /// </summary>
        public bool IsScaleBarVisible
        {
            get { return isScaleBarVisible; }
            set
            {
                isScaleBarVisible = value;
                AddScaleBar = false;
                OnPropertyChanged("IsScaleBarVisible");
            }
        }

        public IMapsCommand SelectFileCommand { get; }

        private void SelectFile()
        {
            var imageFormats = new List<ImageFormat>();

            var filters = new List<string>();
            var defaultExt = "";
            var currentDirectory = "";

            // The plain Tiff filter is offered only when the width fits the plain Tiff limit, so
            // the filter list and imageFormats stay in step but can have one or two entries.
            if ( ImageWidth <= MaxImageWidthForPlainTiff )
            {
                filters.Add("Tiff Image (*.tif)|*.tif");
                imageFormats.Add(ImageFormat.Tiff);
            }

            filters.Add("Tiled Tiff Image (*.tif)|*.tif");
            imageFormats.Add(ImageFormat.TiledTiff);

            // Filter indexes are 1-based and tiled Tiff is always last, so filters.Count selects
            // it; otherwise 1 selects the first entry. With two filters, tiled is index 2; with
            // only the tiled filter, both branches give 1.
            var selectedIndex = (ImageFormat == ImageFormat.TiledTiff) ?  filters.Count : 1; // If the file format is tiled Tif, select the right filter

            if ( !string.IsNullOrEmpty(Filename) )
            {
                currentDirectory = System.IO.Path.GetDirectoryName(Filename);
            }

            var result = MapsServices.GetService<IDialogService>().PromptForSaveFile(
                "Choose a file to save selection result",
                currentDirectory,
                Filename,
                string.Join("|", filters.ToArray()),
                defaultExt,
                true,
                selectedIndex);

            if ( result.Result == MessageDialog.Result.Okay )
            {
                // Index 0 leaves the format unchanged; index n maps to imageFormats[n - 1] because
                // the two lists were filled in parallel.
                if ( result.SelectedFilterIndex > 0 )
                {
                    ImageFormat = imageFormats[result.SelectedFilterIndex - 1];
                }

                Filename = result.SelectedFilename;
            }
        }

        public IMapsCommand OKCommand { get; }

        private void OkPressed()
        {

            // Revalidates before closing because the filename check depends on the folder still
            // existing at that moment.
            RevalidateAll();

            if ( errors.Count == 0 )
            {
                // Sets the dialog result to Okay only when no errors remain.
                base.Result = MessageDialog.Result.Okay;
                Close();
            }
        }

        public bool SelectFileEnabled
        {
            get
            {
                return selectFileEnabled;
            }
            set
            {
                if ( selectFileEnabled != value )
                {
                    selectFileEnabled = value;
                    OnPropertyChanged("SelectFileEnabled");
                }
            }
        }

        public ImageFormat ImageFormat
        {
            get
            {
                return imageFormat;
            }
            set
            {
                if ( imageFormat != value )
                {
                    imageFormat = value;
                    OnPropertyChanged("ImageFormat");
                }
            }
        }

        public string Filename
        {
            get
            {
                return filename;
            }
            set
            {
                // A null value is ignored, which keeps ValidateFileName from receiving it.
                if ( filename != value && value != null )
                {
                    filename = value;

                    ValidateFileName(value);

                    OnPropertyChanged("Filename");
                    OKCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        public SaveImageSelectionViewModel(string defaultFilename, int fullResWidth, SizeLength physicalSize)
        {
            UseFullResolutionCommand = new MapsCommand(_ => UseFullResolution(), "UseFullResolutionCommand");
            SelectFileCommand = new MapsCommand(_ => SelectFile(), "SelectFileCommand");

            OKCommand = new MapsCommand(
                _ => OkPressed(), () => IsOkEnabled, "OKCommand");

            // The helper must exist before any width or pixel size is set.
            calculationHelper = new SaveImageCalculationHelper(physicalSize);

            // Even though image width is the same for all dimensions, we make this step for the sake of the property updates
            calculationHelper.ImageWidth = fullResWidth;
            // Kept so that UseFullResolutionCommand can restore this width later.
            fullResolutionWidth = fullResWidth;

            // The check is case-sensitive, so a name ending in ".TIF" also gets ".tif" appended.
            if ( !defaultFilename.EndsWith(".tif") )
            {
                defaultFilename += ".tif";
            }
            // Goes through the setter, so a default path whose folder does not exist starts with a
            // Filename error.
            Filename = defaultFilename;

            // The starting format follows the width limit, so a wide image starts as tiled Tiff.
            if ( ImageWidth <= MaxImageWidthForPlainTiff )
            {
                ImageFormat = ImageFormat.Tiff;
            }
            else
            {
                ImageFormat = ImageFormat.TiledTiff;
            }

            // One of the inputs has changed
            CalculationValuesUpdated();
        }

        /// <summary>
        /// Assuming height is width divided by AspectRatio, width × height ≤ max gives width ≤
        /// sqrt(max × AspectRatio); with AspectRatio 2 that is sqrt(1,073,741,824) = 32,768, and
        /// 32,768 × 16,384 equals the maximum exactly.
        /// </summary>
        private int MaxImageWidthForPlainTiff
        {
            get
            {
                // Assuming the image size is determined by its width only (the other dimension is calculated from it), 
                // we reverse the calculation
                return (int)Math.Sqrt(maxImageSizePx * AspectRatio);
            }
        }


        /// <summary>
        /// The physical width divided by the plain Tiff width limit gives the pixel size at that
        /// limit.
        /// </summary>
        private Length MaxPixelSizeForPlainTiff
        {
            get
            {
                return PhysicalWidth / MaxImageWidthForPlainTiff;
            }
        }
        private void VerifyTiffSize()
        {
            // Only plain Tiff is capped; tiled Tiff passes without a check.
            if ( ImageFormat != ImageFormat.Tiff )
                return;

            // Check image size, if bigger than max tiff, give the user to respond
            if ( ImageSizePx > maxImageSizePx )
            {
                // Button1 is the default button, relabeled "Tiled Tiff"; any other result,
                // including closing the dialog, takes the shrink branch.
                if ( PromptForTiffTooLarge() == MessageDialog.Result.Button1 ) // Changing to Tiled Tiff
                {
                    ImageFormat = ImageFormat.TiledTiff;
                }
                else
                {
                    // The cast in MaxImageWidthForPlainTiff truncates, so the new width stays at
                    // or under the limit. The nested CalculationValuesUpdated checks again and
                    // does not prompt once the size fits.
                    calculationHelper.ImageWidth = MaxImageWidthForPlainTiff;
                    CalculationValuesUpdated();
                }
            }
        }

        private MessageDialog.Result PromptForTiffTooLarge()
        {
            // Configure option messages
            var dialog = MapsServices.GetService<IDialogFactoryService>().CreateSimpleMessageBoxDialog(
                "Image is too big",
                string.Format("The resulting image is {0:#0.##} gigapixel and is too large to be saved in Tiff.\n", ImageSizePx / (1024.0 * 1024.0 * 1024.0)) +
                "- Select \"Tiled Tiff\" to switch to Tiled Tiff format.\n" +
                "- Select \"Shrink for Tiff\" to reduce the resolution and save as Tiff.",
                MessageDialog.ButtonPreset.Cancel0Button2,
                MessageDialog.DialogIcon.Question);

            // Single requires the preset to give exactly one default and one cancel button, or it
            // throws.
            dialog.Buttons.Single(button => button.IsDefault).Text = "Tiled Tiff";
            dialog.Buttons.Single(button => button.IsCancel).Text = "Shrink for Tiff";
            return dialog.ShowDialog();
        }
        /// <summary>
        /// Rebuilds every validated entry from the current values, then re-queries OK.
        /// </summary>
        private void RevalidateAll()
        {
            ValidateTextImageWidth(TextImageWidth);
            ValidateImageHeight(ImageHeight);
            ValidatePixelSize(PixelSize);
            ValidateFileName(Filename);

            OKCommand.RaiseCanExecuteChanged();
        }
        private void RemoveError(string property)
        {
            // Each validator calls this first, so its later errors.Add never meets an existing
            // key.
            if ( errors.ContainsKey(property) )
            {
                errors.Remove(property);
            }
        }

        private void ValidateImageHeight(int value)
        {
            RemoveError("ImageHeight");

            if ( value < 1 )
            {
                errors.Add("ImageHeight", "Image Height must be a whole number larger than zero");
            }
        }

        private bool ValidateTextImageWidth(string value)
        {
            RemoveError("TextImageWidth");

            long longValue;
            // Parsing as long lets a value above int.MaxValue get its own message: "3000000000" is
            // reported as too large, while "0", "-5" or "abc" get the general message.
            if ( long.TryParse(value, out longValue) && longValue > 0 )
            {
                if ( longValue > int.MaxValue )
                {
                    errors.Add("TextImageWidth", string.Format("Image Width must be lower than {0}", int.MaxValue));
                    return false;
                }
                return true;
            }

            errors.Add("TextImageWidth", "Image Width must be a whole number larger than zero");
            return false;
        }

        private bool ValidatePixelSize(Length value)
        {
            RemoveError("PixelSize");

            // A null pixel size or a raw value of zero or less is rejected.
            if ( value != null && value.RawValue > 0 )
            {
                return true;
            }

            errors.Add("PixelSize", "Pixel size must be greater than 0 and not empty");
            return false;
        }

        private void ValidateFileName(string value)
        {
            RemoveError("Filename");

            // The spaces only separate the characters for the message; the filter below drops
            // whitespace, so spaces are allowed in file names.
            string invalidCharacters = "/ ? * < > | ";

            // A bare name such as "out.tif" has an empty directory part, which Directory.Exists
            // reports as missing, so a path with a folder is required.
            if ( value.Any(c => invalidCharacters.Where(ch => !char.IsWhiteSpace(ch)).ToArray().Contains(c))
                 || string.IsNullOrWhiteSpace(value)
                 || !System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(value)) )
            {
                errors.Add("Filename", "File name cannot contain any of these characters: " + invalidCharacters + ", cannot be empty and its directory must exist");
            }
        }

        private bool IsOkEnabled
        {
            get { return errors.Count == 0; }
        }

        /// <summary>
        /// Get-only and never assigned, so it stays null; messages for each property come from the
        /// indexer.
        /// </summary>
        public string Error
        {
            get;
        }

        public string this[string propertyName]
        {
            get
            {
                // Returning null for a property with no entry tells IDataErrorInfo bindings that
                // the property is valid.
                return errors.ContainsKey(propertyName) ? errors[propertyName] : null;
            }
        }
    }
}
