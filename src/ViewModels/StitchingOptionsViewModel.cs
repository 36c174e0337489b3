/*
 * Backs a stitching options dialog for one tile layer. The constructor loads defaults from the
 * stitching settings, derives channel facts from the layer, wires three commands and ends with
 * UpdateState. UpdateState is the hub: the CropImage, StitchToProject, StitchToFile, ImageFormat
 * and Filename setters rerun it. It asks the stitch manager for output size and supported formats,
 * sets the details and TIFF size warning, recomputes the enabled flags and makes the filename
 * extension match the format. Ok sets Result and raises Closing once; SetAsDefault writes the
 * current choices back to the settings after confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using MapsCommand = Maps.Plugins.ViewModels.MapsCommand;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
    public class StitchingOptionsViewModel : ViewModelBase, IClosing
    {
        private RecommendedStitchingOptions recommendedStitchingOptions;
        private readonly IStitchManager stitchManager;
        private readonly System.Windows.Media.PixelFormat sourcePixelFormat;
        private readonly bool sourceIncludesAdditive;
        private readonly TileLayer tileLayer;
        private readonly TileLayerSelection tileLayerSelection;

        /// <summary>
        /// Starts as Cancel, so a dialog closed any way other than Ok reports Cancel.
        /// </summary>
        public MessageDialog.Result Result { get; private set; } = MessageDialog.Result.Cancel;

        public StitchingOptionsViewModel(IStitchManager stitchManager, RecommendedStitchingOptions recommendedStitchingOptions, TileLayer tileLayer, TileLayerSelection tileLayerSelection, ImageFormat defaultOutputImageFormat, string defaultOutputFilename)
        {
            // The settings object is read once; its values are copied into this instance and are
            // only written back by SetAsDefault.
            IStitchingSettings settings = MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>();
            this.tileLayer = tileLayer;
            this.tileLayerSelection = tileLayerSelection;
            this.stitchManager = stitchManager;
            this.recommendedStitchingOptions = recommendedStitchingOptions;
            numChannels = tileLayer.ChannelDefinitions.Count;
            title = "Stitch " + tileLayer.DisplayName;
            filename = defaultOutputFilename;
            // These lines write backing fields directly, so no notification or UpdateState runs
            // for them during construction.
            stitchToProject = settings.StitchToProject;
            stitchToFile = settings.StitchToFile;
            imageFormat = defaultOutputImageFormat;
            sourcePixelFormat = tileLayer.PixelFormat;
            sourceIncludesAdditive = tileLayer.ChannelDefinitions.Any(o => o.IsAdditive);
            UseCalculatedPositions = settings.UseCalculatedPositions;
            normalizeBrightness = settings.NormalizeBrightess;
            SelectFileCommand = new MapsCommand(_ => SelectFile(), "SelectFileCommand", false);
            SetAsDefaultCommand = new MapsCommand(_ => SetAsDefault(), _ => SetAsDefaultEnabled, "SetAsDefaultCommand", false);
            OkCommand = new MapsCommand(_ => Ok(), _ => OkEnabled, "OkCommand", false);
            // This seeds the field so the CropImage assignment below registers as a change when it
            // differs. With no NoCrop flag, CropImageDiscourage is true and cropImage starts
            // false; a saved CropStitchedImage of true then runs the setter and UpdateState.
            cropImage = !CropImageDiscourage;
            blendTiles = true;
            Multichannel = numChannels > 1;
            // The backing field starts false, so assigning false is no change and the setter's
            // BlendTiles reset does not run. The next line repeats the additive test to keep
            // blending off.
            IsBlendTilesEnabled = !tileLayer.ChannelDefinitions.Any(channelDefinition => channelDefinition.IsAdditive);
            BlendTiles = !tileLayer.ChannelDefinitions.Any(channelDefinition => channelDefinition.IsAdditive) && settings.BlendStitchedTiles;
            CropImage = settings.CropStitchedImage;
            // The setter accepts true only while IsScaleBarEnabled is true. An UpdateState
            // triggered by the CropImage line may already have tied that flag to TIFF.
            IsScaleBarChecked = settings.AddScaleBar;
            TargetImagePixelWidthSet = settings.TargetImagePixelWidth.HasValue;
            // With no saved width, the checkbox is unchecked and the field shows 1024.
            TargetImagePixelWidth = settings.TargetImagePixelWidth.HasValue ? settings.TargetImagePixelWidth.Value : 1024;
            // The final UpdateState makes every derived value reflect all loaded settings, even if
            // no setter above ran it.
            UpdateState();
        }

        public int NumChannels
        {
            get { return numChannels; }
        }
        private readonly int numChannels;

        public string OutputDetails
        {
            get { return outputDetails; }
            set
            {
                if (outputDetails != value)
                {
                    outputDetails = value;
                    OnPropertyChanged("OutputDetails");
                }
            }
        }
        private string outputDetails;

        public string WarningMessage
        {
            get { return warningMessage; }
            set
            {
                if (warningMessage != value)
                {
                    warningMessage = value;
                    OnPropertyChanged("WarningMessage");
                    // WarningMessageIsVisible is derived from this text, so it is notified
                    // alongside it.
                    OnPropertyChanged("WarningMessageIsVisible");
                }
            }
        }
        private string warningMessage;

        public bool WarningMessageIsVisible
        {
            // Visible exactly when the message is non-empty; UpdateState sets an empty string when
            // the size is valid.
            get { return !string.IsNullOrEmpty(warningMessage); }
        }

        public string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged("Title");
                }
            }
        }
        private string title;

        public bool CropImageDiscourage
        {
            // True when the NoCrop bit is clear in the recommended options; for example, options
            // without NoCrop give true.
            get { return (recommendedStitchingOptions & RecommendedStitchingOptions.NoCrop) == 0; }
        }

        public bool CropImage
        {
            get { return cropImage; }
            set
            {
                if (cropImage != value)
                {
                    cropImage = value;
                    OnPropertyChanged("CropImage");
                    // Cropping changes the stitched size, so the formats, details and warning are
                    // recomputed.
                    UpdateState();
                }
            }
        }
        private bool cropImage;

        public bool BlendTiles
        {
            get { return blendTiles; }
            set
            {
                if (blendTiles != value)
                {
                    blendTiles = value;
                    OnPropertyChanged("BlendTiles");
                }
            }
        }
        private bool blendTiles;

        public bool NormalizeBrightness
        {
            get { return normalizeBrightness; }
            set
            {
                if (normalizeBrightness != value)
                {
                    normalizeBrightness = value;
                    OnPropertyChanged("NormalizeBrightness");
                }
            }
        }
        private bool normalizeBrightness;

        public bool IsBlendTilesEnabled
        {
            get { return isBlendTilesEnabled; }
            set
            {
                if (isBlendTilesEnabled != value)
                {
                    isBlendTilesEnabled = value;
                    OnPropertyChanged("IsBlendTilesEnabled");
                    OnPropertyChanged("BlendTilesTooltip");
                    // Disabling blending also clears the choice, so a disabled checkbox never
                    // stays checked.
                    if (!value)
                    {
                        BlendTiles = false;
                    }
                }
            }
        }
        private bool isBlendTilesEnabled;

        public string BlendTilesTooltip
        {
            get
            {
                // The text depends on IsBlendTilesEnabled, which is why that setter also notifies
                // BlendTilesTooltip.
                if (!IsBlendTilesEnabled)
                {
                    return "Additive channels cannot be blended";
                }
                return "Overlapping regions will be blended together (recommended)";
            }
        }

        public bool TargetPixelWidthEnabled
        {
            get { return targetPixelWidthEnabled; }
            set
            {
                if(targetPixelWidthEnabled != value)
                {
                    targetPixelWidthEnabled = value;
                    OnPropertyChanged("TargetPixelWidthEnabled");
                    // Disabling clears the "set" flag, but re-enabling does not restore it.
                    if(!targetPixelWidthEnabled)
                    {
                        TargetImagePixelWidthSet = false;
                    }
                }
            }
        }
        private bool targetPixelWidthEnabled = true;

        public bool TargetImagePixelWidthSet
        {
            get { return targetImagePixelWidthSet; }
            set
            {
                if(targetImagePixelWidthSet != value)
                {
                        targetImagePixelWidthSet = value;
                        OnPropertyChanged("TargetImagePixelWidthSet");
                    }
                }
        }
        private bool targetImagePixelWidthSet;

        public int TargetImagePixelWidth
        {
            get { return targetImagePixelWidth; }
            set
            {
                if (targetImagePixelWidth != value)
                {
                    targetImagePixelWidth = value;
                    OnPropertyChanged("TargetImagePixelWidth");
                }
            }
        }
        private int targetImagePixelWidth = 1024;

        public bool Multichannel
        {
            get { return multichannel; }
            set
            {
                if (multichannel != value)
                {
                    multichannel = value;
                    OnPropertyChanged("Multichannel");
                }
            }
        }
        private bool multichannel;

        public bool IsScaleBarChecked
        {
            get { return isScaleBarChecked; }
            set
            {
                if (isScaleBarChecked != value)
                {
                    // While the scale bar is disabled, only unchecking is accepted. A request to
                    // check is dropped without a notification.
                    if (IsScaleBarEnabled || !value)
                    {
                        isScaleBarChecked = value;
                        OnPropertyChanged("IsScaleBarChecked");
                    }
                }
            }
        }
        private bool isScaleBarChecked;

        public bool IsScaleBarEnabled
        {
            get { return isScaleBarEnabled; }
            set
            {
                if (isScaleBarEnabled != value)
                {
                    isScaleBarEnabled = value;
                    OnPropertyChanged("IsScaleBarEnabled");
                }
            }
        }
        private bool isScaleBarEnabled = true;

        public bool StitchToProject
        {
            get { return stitchToProject; }
            set
            {
                if (stitchToProject != value)
                {
                    stitchToProject = value;
                    // UpdateState runs before the notification, so the dependent enabled flags are
                    // already current when listeners react.
                    UpdateState();
                    OnPropertyChanged("StitchToProject");
                }
            }
        }
        private bool stitchToProject = true;

        public bool StitchToFile
        {
            get { return stitchToFile; }
            set
            {
                if (stitchToFile != value)
                {
                    stitchToFile = value;
                    UpdateState();
                    OnPropertyChanged("StitchToFile");
                }
            }
        }
        private bool stitchToFile;

        /// <summary>
        /// Called from the constructor and from every setter that affects output size, format or
        /// filename. Some of its assignments call setters that rerun it recursively.
        /// </summary>
        private void UpdateState()
        {
            var stitchedSize = stitchManager.GetStitchedSize(tileLayer, tileLayerSelection, CropImage);
            // Assigning a new array may switch ImageFormat to its first entry, whose setter reruns
            // UpdateState. An empty array makes that index throw.
            AvailableImageFormats = stitchManager.GetSupportedOutputImageFormats(stitchedSize, sourcePixelFormat);
            OutputDetails = $"{stitchedSize.Width} x {stitchedSize.Height} x {sourcePixelFormat.ToFormattedString()}";
            // The TIFF size check runs whatever format is selected.
            var sizeValid = stitchManager.CanStitchToTiff(stitchedSize, sourcePixelFormat);
            WarningMessage = sizeValid ? string.Empty : "Output size and pixel format combination is too large for TIFF image format.";
            // This parses as StitchToProject || (StitchToFile && filename non-empty). Project
            // output alone enables Ok; file-only output needs a filename.
            OkEnabled = (StitchToProject || StitchToFile && !string.IsNullOrEmpty(Filename));
            SetAsDefaultEnabled = StitchToProject || StitchToFile;
            SelectFileEnabled = StitchToFile;
            // The enabled flag is set first, so the checked setter below sees it. For a non-TIFF
            // format a true value is kept only when it was already true, and RAW always clears it.
            IsScaleBarEnabled = imageFormat == ImageFormat.Tiff;
            IsScaleBarChecked = imageFormat != ImageFormat.Raw && IsScaleBarChecked;
            // Assigning Filename from here reruns UpdateState once more. After the rewrite the
            // extension matches, so the recursion stops.
            if (imageFormat == ImageFormat.Tiff)
            {
                VerifyFilenameExtension(".tif");
            }
            else if (imageFormat == ImageFormat.Raw)
            {
                VerifyFilenameExtension(".raw");
            }
        }

        /// <summary>
        /// The comparison is case-sensitive, so "scan.TIF" becomes "scan.tif" and "out\scan.raw"
        /// under TIFF becomes "out\scan.tif". An empty filename stays empty, because
        /// Path.ChangeExtension returns an empty path unchanged.
        /// </summary>
        private void VerifyFilenameExtension(string ext)
        {
            if (!Filename.EndsWith(ext))
            {
                Filename = Path.ChangeExtension(Filename, ext);
            }
        }

        public ImageFormat ImageFormat
        {
            get { return imageFormat; }
            set
            {
                if (imageFormat != value)
                {
                    imageFormat = value;
                    UpdateState();
                    OnPropertyChanged("ImageFormat");
                }
            }
        }
        private ImageFormat imageFormat = ImageFormat.Tiff;

        public string Filename
        {
            get { return filename; }
            set
            {
                if (filename != value)
                {
                    filename = value;
                    UpdateState();
                    OnPropertyChanged("Filename");
                }
            }
        }
        private string filename = string.Empty;

        public bool SelectFileEnabled
        {
            get { return selectFileEnabled; }
            set
            {
                if (selectFileEnabled != value)
                {
                    selectFileEnabled = value;
                    OnPropertyChanged("SelectFileEnabled");
                }
            }
        }
        private bool selectFileEnabled = true;

        public IMapsCommand SelectFileCommand { get; }

        /// <summary>
        /// Builds the save-dialog filter in AvailableImageFormats order. A parallel imageFormats
        /// list maps the chosen filter back to a format, and the first format supplies the default
        /// extension. A format other than TIFF or RAW throws InvalidDataException.
        /// </summary>
        private void SelectFile()
        {
            var filterStrings = new List<string>();
            var imageFormats = new List<ImageFormat>();
            var defaultExtension = "";
            var initialDirectory = "";
            foreach (var format in AvailableImageFormats)
            {
                switch (format)
                {
                    case ImageFormat.Tiff:
                        if (filterStrings.Count == 0)
                        {
                            defaultExtension = "tif";
                        }
                        filterStrings.Add("Tiff Image (*.tif)|*.tif");
                        imageFormats.Add(ImageFormat.Tiff);
                        break;
                    case ImageFormat.Raw:
                        if (filterStrings.Count == 0)
                        {
                            defaultExtension = "raw";
                        }
                        filterStrings.Add("RAW Image (*.raw)|*.raw");
                        imageFormats.Add(ImageFormat.Raw);
                        break;
                    default:
                        throw new InvalidDataException($"Unsupported image format {format}");
                }
            }
            if (!string.IsNullOrEmpty(Filename))
            {
                // A bare file name gives an empty directory, leaving the dialog's initial
                // directory empty.
                initialDirectory = Path.GetDirectoryName(Filename);
            }
            var openResult = MapsServices.GetService<IDialogService>().PromptForSaveFile("Choose a file to save stitched result", initialDirectory, Filename, string.Join("|", filterStrings.ToArray()), defaultExtension);
            if (openResult.Result == MessageDialog.Result.OK)
            {
                // The filter index is treated as one-based; with formats [Tiff, Raw], index 2
                // selects Raw. A zero index leaves the format unchanged.
                if (openResult.SelectedFilterIndex > 0)
                {
                    // The format is set before the filename. The chosen filename then overwrites
                    // any extension rewrite made by the format's UpdateState, and its own
                    // UpdateState forces the extension to match the format.
                    ImageFormat = imageFormats[openResult.SelectedFilterIndex - 1];
                }
                Filename = openResult.SelectedFilename;
            }
        }

        public ImageFormat[] AvailableImageFormats
        {
            get { return availableImageFormats; }
            set
            {
                // Arrays are compared by reference, so each fresh array from UpdateState counts as
                // a change and re-checks the current format.
                if (availableImageFormats != value)
                {
                    availableImageFormats = value;
                    OnPropertyChanged("AvailableImageFormats");
                    if (!availableImageFormats.Contains(imageFormat))
                    {
                        // An unsupported current format falls back to the first available one. Its
                        // setter then runs UpdateState again.
                        ImageFormat = AvailableImageFormats[0];
                    }
                }
            }
        }
        private ImageFormat[] availableImageFormats;

        public bool OkEnabled
        {
            get { return okEnabled; }
            set
            {
                if (okEnabled != value)
                {
                    okEnabled = value;
                    OnPropertyChanged("OkEnabled");
                    // OkCommand's can-execute predicate reads OkEnabled, so the command is told to
                    // re-query it.
                    OkCommand.RaiseCanExecuteChanged();
                }
            }
        }
        private bool okEnabled;

        public IMapsCommand OkCommand { get; }

        private void Ok()
        {
            Result = MessageDialog.Result.OK;
            Close();
        }

        public bool SetAsDefaultEnabled
        {
            get { return setAsDefaultEnabled; }
            set
            {
                if (setAsDefaultEnabled != value)
                {
                    setAsDefaultEnabled = value;
                    OnPropertyChanged("SetAsDefaultEnabled");
                    // As with Ok, the command's predicate reads this flag and must be re-queried.
                    SetAsDefaultCommand.RaiseCanExecuteChanged();
                }
            }
        }
        private bool setAsDefaultEnabled;

        public IMapsCommand SetAsDefaultCommand { get; }

        /// <summary>
        /// Nothing is written unless the user confirms with OK. An unset target width is stored as
        /// null, so the next dialog opens with the width unchecked.
        /// </summary>
        private void SetAsDefault()
        {
            var result = DialogService.ShowMessage("Confirmation", "This will apply the current settings as the default for future stitching jobs. Do you want to proceed?", MessageDialog.ButtonPreset.CancelAndOk, MessageDialog.DialogIcon.Warning);
            if (result == MessageDialog.Result.OK)
            {
                var defaultStitchingSettings = MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>();
                defaultStitchingSettings.AddScaleBar = IsScaleBarChecked;
                defaultStitchingSettings.BlendStitchedTiles = BlendTiles;
                defaultStitchingSettings.CropStitchedImage = CropImage;
                defaultStitchingSettings.StitchToFile = StitchToFile;
                defaultStitchingSettings.StitchToProject = StitchToProject;
                defaultStitchingSettings.TargetImagePixelWidth = TargetImagePixelWidthSet ? TargetImagePixelWidth : (int?)null;
            }
        }

        #region IClosing

        /// <summary>
        /// Raised by Close when Ok is chosen; the host is expected to close the view.
        /// </summary>
        public event EventHandler Closing;

        public bool IsClosing { get; private set; }

        #endregion
        public bool UseCalculatedPositions
        {
            get { return useCalculatedPositions; }
            set
            {
                if (useCalculatedPositions != value)
                {
                    useCalculatedPositions = value;
                    OnPropertyChanged("UseCalculatedPositions");
                }
            }
        }
        private bool useCalculatedPositions;
        public string UseCalculatedPositionsTooltip
        {
            get
            {
                return "Will always use the calculated tile position, even if it was marked red.";
            }
        }

        #region Private methods

        /// <summary>
        /// The IsClosing guard means repeated Ok commands raise Closing only once until SetClosed
        /// resets it.
        /// </summary>
        private void Close()
        {
            if (!IsClosing)
            {
                IsClosing = true;
                Closing?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resets the guard so a later Ok can raise Closing again.
        /// </summary>
        public void SetClosed()
        {
            IsClosing = false;
        }

        #endregion
    }
}
