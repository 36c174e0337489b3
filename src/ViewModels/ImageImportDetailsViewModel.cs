using Rendario;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.ImageAnalysis;
using Maps.Common.Utils;
using Maps.Common.Types;
using Maps.Common.Various;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Services;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Decimal = Maps.Common.Types.Decimal;

namespace Maps.UI.ViewModels
{
    public class ImageImportDetailsViewModel : ViewModelBase
    {
        private ImageFileHelper imageFileHelper;

        private Histogram[] histograms;

        /// <summary>
        /// Calculates one histogram per channel
        /// </summary>
        private ImageHistogramCalculator[] histogramCalculators;

        private WriteableBitmap image;

        private double imageScaleFactor;

        private Matrix importMatrix;

        /// <summary>
        /// To abort an ongoing image (matrix manipulation) processing
        /// </summary>
        private bool imageUpdateCancelled;

        #region UI elements
        private bool isMultiImage;
        private bool applyToAll;
        private string imageName;
        private BitmapSource imageSource;
        private Histogram histogram;
        private int maxImageSize = 512;
        private int pixelDepth;
        private Color sliderMaxColor = Colors.White;
        private double grayMaxFloat = 1.0d;
        private double grayMinFloat;
        private double grayMax;
        private double grayMin;
        private double rangeMax = 65535.0d;
        private double rangeMin;
        private double smallChange;
        private double largeChange;
        private int viewWidth;

        private int numChannels;
        private int maxChannel;
        private int currentChannel;
        private bool currentChannelVisible;

        private int numZPlanes;
        private int maxZPlane;
        private int currentZPlane;
        private bool currentZPlaneVisible;

        private int numTimeFrames;
        private int maxTimeFrame;
        private int currentTimeFrame;
        private bool currentTimeFrameVisible;

        private MultiChannelPreprocessParameters multiChannelParameters;

        private DialogResult result;
        #endregion UI elements

        public enum DialogResult
        {
            /// <summary>
            /// User clicked cancel button
            /// </summary>
            Cancel = 0,

            /// <summary>
            /// User clicked skip button
            /// </summary>
            Skip = 1,

            /// <summary>
            /// User clicked import button
            /// </summary>
            Import = 2,

            /// <summary>
            /// User clicked import all button
            /// </summary>
            ImportAll = 3
        }

        public ImageImportDetailsViewModel()
        {
            importMatrix = new Matrix();

            RotateCounterClockwiseCommand = new MapsCommand(_ => this.RotateCounterClockwise(), nameof(RotateCounterClockwiseCommand));
            RotateClockwiseCommand = new MapsCommand(_ => this.RotateClockwise(), nameof(RotateClockwiseCommand));
            FlipHorizontalCommand = new MapsCommand(_ => this.FlipHorizontal(), nameof(FlipHorizontalCommand));
            FlipVerticalCommand = new MapsCommand(_ => this.FlipVertical(), nameof(FlipVerticalCommand));
            ResetCommand = new MapsCommand(_ => this.Reset(), nameof(ResetCommand));
            SkipCommand = new MapsCommand(_ => this.Skip(), nameof(SkipCommand));
            ImportCommand = new MapsCommand(_ => this.Import(), nameof(ImportCommand));
        }

        public void Initialize(ImageFileHelper imageFileHelper, MultiChannelPreprocessParameters multiChannelParams, int numberOfImagesRemaining)
        {
            ApplyToAll = false;
            IsMultiImage = (numberOfImagesRemaining > 0);

            this.imageFileHelper = imageFileHelper;

            // Both arrays are indexed by channel in UpdateImage, so they must exist before
            // CurrentChannel is set below.
            histograms = new Histogram[imageFileHelper.NumChannels];

            histogramCalculators = new ImageHistogramCalculator[imageFileHelper.NumChannels];
            for (int channel = 0; channel < histogramCalculators.Length; channel++)
            {
                histogramCalculators[channel] = new ImageHistogramCalculator();
            }

            // this call seems to be needed to actually update the transform matrix...
            importMatrix = imageFileHelper.Transform;

            // PixelDepth resets RangeMax, RangeMin, GrayMax and GrayMin whenever the depth
            // changes, so it is set before the parameters and the channel, whose stored limits
            // it would otherwise overwrite.
            PixelDepth = imageFileHelper.PixelFormat.BitsPerPixel;

            // The parameters are set before CurrentChannel, so that selecting the channel loads
            // its stored limits or seeds them from the sliders.
            this.MultiChannelParameters = multiChannelParams;

            // force update
            this.CurrentChannel = -1;
            this.NumChannels = imageFileHelper.NumChannels;
            this.CurrentChannel = imageFileHelper.CurrentChannel;

            // force update
            this.NumZPlanes = imageFileHelper.NumZPlanes;
            this.CurrentZPlane = imageFileHelper.CurrentZPlane;

            // force update
            this.NumTimeFrames = imageFileHelper.NumTimeFrames;
            this.CurrentTimeFrame = imageFileHelper.CurrentTimeFrame;

            // The series name is only appended when the file holds more than one series.
            if (imageFileHelper.SeriesNames.Count > 1)
            {
                ImageName = imageFileHelper.ImageName + ", " + imageFileHelper.SeriesNames[imageFileHelper.CurrentSeries];
            }
            else
            {
                ImageName = imageFileHelper.ImageName;
            }

            SliderMaxColor = imageFileHelper.ChannelColors[imageFileHelper.CurrentChannel];

            // The result stays Cancel unless Skip or Import changes it, so closing the window any
            // other way counts as a cancel.
            Result = DialogResult.Cancel;
        }

        private void UpdateImage()
        {
            OnImageUpdateStart();

            // The longer side is scaled down to maxImageSize, and images that already fit stay at
            // 1.0. For example, 2048x1024 gives a factor of 4.0 and a 512x256 preview, while
            // 300x400 gives 1.0.
            if (imageFileHelper.PixelWidth >= imageFileHelper.PixelHeight)
            {
                if (imageFileHelper.PixelWidth > maxImageSize)
                {
                    imageScaleFactor = imageFileHelper.PixelWidth / (double)maxImageSize;
                }
                else
                {
                    imageScaleFactor = 1.0;
                }
            }
            else
            {
                if (imageFileHelper.PixelHeight > maxImageSize)
                {
                    imageScaleFactor = imageFileHelper.PixelHeight / (double)maxImageSize;
                }
                else
                {
                    imageScaleFactor = 1.0;
                }
            }

            System.Windows.Media.PixelFormat pixFormat;
            // 16-bit sources are previewed as Bgra32 and filled by the manual conversion below.
            // Every other format is written as it is.
            if (imageFileHelper.PixelFormat.BitsPerPixel == 16)
            {
                pixFormat = PixelFormats.Bgra32;
            }
            else
            {
                pixFormat = imageFileHelper.PixelFormat;
            }

            int destWidth = (int)(imageFileHelper.PixelWidth / imageScaleFactor);
            int destHeight = (int)(imageFileHelper.PixelHeight / imageScaleFactor);
            image = new WriteableBitmap(destWidth, destHeight, 96.0d, 96.0d, pixFormat, null);

            // each channel has its own histogram, so reset this one since we're about to add data
            histogramCalculators[imageFileHelper.CurrentChannel].Reset();

            try
            {
                byte[] pixels = null;
                int numBytes = 0;

                // image enumeration
                foreach (ImageFileHelper.ImagePart part in imageFileHelper.GetImageParts())
                {
                    if (imageUpdateCancelled)
                    {
                        break;
                    }

                    OnImageUpdateProgressChanged(imageFileHelper.Progress);

                    // for histogram
                    histogramCalculators[imageFileHelper.CurrentChannel].AddBitmapBuffer(part.ImageBuffer);

                    BitmapSource toWrite;
                    System.Windows.Int32Rect targetRect;
                    // The scale factor is treated as 1.0 within 1e-14 so that the unscaled path,
                    // which skips the TransformedBitmap, is taken for images that already fit.
                    if (!Decimal.DoubleEqualsWithDelta(imageScaleFactor, 1.0, 1e-14))
                    {
                        // resizing
                        var x = (int)(part.Rect.X / imageScaleFactor);
                        var y = (int)(part.Rect.Y / imageScaleFactor);

                        toWrite = new TransformedBitmap(part.ImageBuffer.ToBitmapSource(), 
                            new ScaleTransform(1.0 / imageScaleFactor, 1.0 / imageScaleFactor));

                        targetRect = new System.Windows.Int32Rect(x, y, toWrite.PixelWidth, toWrite.PixelHeight);
                        
                        // scaling up might result in too high dimensions so we need to correct this
                        // Example: Image has width 10241, distributed on 2 parts with width of 5521 and 4720 pixels
                        // The image size is roughly 10128 after scaling, so the second part would be written with rect.X = 5120 + rect.Width = 4720 -> 9840
                        // => 281 pixels too wide
                        if (targetRect.X + targetRect.Width > destWidth)
                        {
                            targetRect.Width = destWidth - targetRect.X;
                        }
                        if (targetRect.Y + targetRect.Height > destHeight)
                        {
                            targetRect.Height = destHeight - targetRect.Y;
                        }
                    }
                    else
                    {
                        // no resizing
                        toWrite = part.ImageBuffer.ToBitmapSource();
                        targetRect = new Int32Rect(part.Rect.X, part.Rect.Y, part.Rect.Width, part.Rect.Height);
                    }

                    if(imageFileHelper.PixelFormat.BitsPerPixel == 16)
                    {
                        // The normal WPF pipeline is Gray16 (unsigned short) -> Scale (to 16 bit but what we need is 8) -> Convert into BGRA32
                        // with BPP always 255; the scaling simply looses bits in this pipeline, so we do it manually here and
                        // write directly into the writeable bitmap instead of creating TransformedBitmaps (which cannot do this either)
                        BitmapSource grayBitmap;
                        if(toWrite.Format != PixelFormats.Gray16)
                        {
                            grayBitmap = new FormatConvertedBitmap(toWrite, PixelFormats.Gray16, null, 0);
                        }
                        else
                        {
                            grayBitmap = toWrite;
                        }

                        int grayStride = grayBitmap.PixelWidth * 2;
                        int imgStride = grayBitmap.PixelWidth * 4;
                        ushort[] gray = new ushort[grayBitmap.PixelHeight * grayBitmap.PixelWidth];
                        // Each pixel gets the gray value's high byte as blue and green in the
                        // first ushort and as red, with an opaque alpha, in the second, so the row
                        // layout lines up with a Bgra32 row of the same width.
                        ushort[] bgra = new ushort[grayBitmap.PixelHeight * grayBitmap.PixelWidth * 2];
                        grayBitmap.CopyPixels(gray, grayStride, 0);

                        int pixHeight = grayBitmap.PixelHeight;
                        int pixWidth = grayBitmap.PixelWidth;
                        for(int y = 0; y < pixHeight; ++y)
                        {
                            for(int x = 0; x < pixWidth; ++x)
                            {
                                // dest BGRA
                                int gray8 = gray[y * pixWidth + x] >> 8;
                                bgra[y * pixWidth * 2 + x * 2] = (ushort)(gray8 << 8 | gray8);
                                bgra[y * pixWidth * 2 + x * 2 + 1] = (ushort)(0xFF00 | gray8);
                            }
                        }

                        // The ushort buffer holds two ushorts per pixel, which is 4 bytes and
                        // matches one Bgra32 pixel. That is why the source stride is PixelWidth *
                        // 4 bytes even though the array element is 2 bytes wide. It is pinned so
                        // that WritePixels can read it through a raw pointer, and the handle must
                        // be freed even if the write throws.
                        var handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
                        try
                        {
                            // Basically not all of the image is required because our target image on which we display everything only
                            // needs a portion of it. A ImageImportDetailsCrop would be however fairly troublesome because of the scaling.
                            // We also simply can take a shortcut by not using the CopyPixels function but instead write the whole buffer
                            // directly to the WriteableBitmap. This works because of the scaling and the RGB encoding. We could do the
                            // same in the normal WPF pipeline but with the transformed bitmap there we would not scale to the desired
                            // output resolution of 512x512 but keep the original resolution.
                            var ptr = handle.AddrOfPinnedObject();
                            image.WritePixels(targetRect, ptr, grayBitmap.PixelHeight * imgStride, imgStride);
                        }
                        finally
                        {
                            handle.Free();
                        }
                    }
                    else
                    {
                        int neededSize = ImageUtilities.GetStride(toWrite.PixelWidth, toWrite.Format.BitsPerPixel / 8);
                        int totalSize = toWrite.PixelHeight * neededSize;

                        // allocate memory only if buffer is too small
                        if (totalSize > numBytes)
                        {
                            numBytes = totalSize;
                            pixels = new byte[numBytes];
                        }

                        toWrite.CopyPixels(pixels, neededSize, 0);
                        // write into WriteableBitmap
                        image.WritePixels(targetRect, pixels, neededSize, 0);
                    }
                }
            }
            catch (Exception e)
            {
                // This is a strange error case. We sometimes get a bad image because the tiff file is damaged and later on a non fatal
                // exception when we try to copy it out to the frostbite image helper (when we crop 1 px away). One imageLocation showed FEI.DisplayClientSDK generating the 
                // tiff file with lines across the image. A bad flm instrument cable seems to cause the problem, but we still should get
                // the import window loaded so we can import.
                Log.Error("Exception thrown while trying to generate preview image.", e);
                imageUpdateCancelled = true;
            }
            // After a cancel or a failed read, a blank 16x16 Gray8 bitmap replaces the partial
            // preview. That way ImageSource always gets a valid, frozen image.
            if (imageUpdateCancelled)
            {
                image = new WriteableBitmap(16, 16, 96, 96, PixelFormats.Gray8, null);
                byte[] pixels = new byte[16 * 16];
                Array.Clear(pixels, 0, 16 * 16);
                image.WritePixels(new Int32Rect(0, 0, 16, 16), pixels, 16, 0);
            }
            // The bitmap is frozen before it is wrapped so that the frozen TransformedBitmap can
            // be shared with the UI thread. The orientation matrix is only applied at display
            // time, and the pixels in image stay untransformed.
            image.Freeze();

            TransformedBitmap t = new TransformedBitmap(image, new MatrixTransform(importMatrix));
            t.Freeze();

            OnImageUpdateFinish();

            ImageSource = t;
            histograms[imageFileHelper.CurrentChannel] = histogramCalculators[imageFileHelper.CurrentChannel].Histogram;
            // Histogram goes through null so that views bound to it are reset even when the same
            // channel's Histogram instance is assigned again.
            Histogram = null;
            Histogram = histograms[imageFileHelper.CurrentChannel];
        }

        /// <summary>
        /// Initializes Matrix transform to identity.
        /// </summary>
        public void ResetMatrix()
        {
            // This uses the bitmap built by the last UpdateImage, so UpdateImage must have run at
            // least once before a reset or rotation.
            importMatrix = new Matrix();
            TransformedBitmap t = new TransformedBitmap(image, new MatrixTransform(importMatrix));
            t.Freeze();
            ImageSource = t;
        }

        private void AppendMatrix(Matrix m)
        {
            // Append puts m after the existing operations, so each rotation or flip acts on the
            // image as it is currently shown. For example, rotating 90 and then flipping
            // horizontally differs from flipping first.
            importMatrix.Append(m);

            TransformedBitmap t = new TransformedBitmap(image, new MatrixTransform(importMatrix));
            t.Freeze();
            ImageSource = t;
        }

        /// <summary>
        /// Histogram percentile of saturated pixels (0 to 1).
        /// </summary>
        public Percentage HistogramPercentage { get; set; }
        public ICommand RotateCounterClockwiseCommand { get; }
        private void RotateCounterClockwise()
        {
            Matrix m = new Matrix();
            // The rotation is about the origin. TransformedBitmap places the result inside its own
            // bounds, so no translation is needed.
            m.Rotate(-90);
            AppendMatrix(m);
        }

        // Update matrix and ImageSource with rotation.
        public ICommand RotateClockwiseCommand { get; }
        private void RotateClockwise()
        {
            Matrix m = new Matrix();
            m.Rotate(90);
            AppendMatrix(m);
        }

        // Update matrix and ImageSource with horizontal flip.
        public ICommand FlipHorizontalCommand { get; }
        private void FlipHorizontal()
        {
            Matrix m = new Matrix();
            m.Scale(-1, 1);
            AppendMatrix(m);
        }

        // Update matrix and ImageSource with vertical flip.
        public ICommand FlipVerticalCommand { get; }

        private void FlipVertical()
        {
            Matrix m = new Matrix();
            m.Scale(1, -1);
            AppendMatrix(m);
        }

        // Clears matrix changes and resets view.
        public ICommand ResetCommand { get; }

        private void Reset()
        {
            ResetMatrix();
        }

        /// <summary>
        /// Closes just this image window, general import continues.
        /// </summary>
        public ICommand SkipCommand { get; }
        private void Skip()
        {
            Result = DialogResult.Skip;
            SkipImage?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler SkipImage;

        /// <summary>
        /// Flag indicating this image import goes with a multi-image batch import.
        /// </summary>
        public bool IsMultiImage
        {
            get
            {
                return isMultiImage;
            }
            private set
            {
                if (isMultiImage != value)
                {
                    isMultiImage = value;
                    OnPropertyChanged(nameof(IsMultiImage));
                }
            }
        }

        /// <summary>
        /// Flag indicating whether to apply import settings to all images in the directory.
        /// </summary>
        public bool ApplyToAll
        {
            get
            {
                return applyToAll;
            }
            set
            {
                if (applyToAll != value)
                {
                    applyToAll = value;
                    OnPropertyChanged(nameof(ApplyToAll));
                }
            }
        }

        /// <summary>
        /// Closes this window and continues processing.
        /// </summary>
        public ICommand ImportCommand { get; }

        private void Import()
        {
            // min/max values are handled in a multi-channel way, so update them here before going to the next image
            if(MultiChannelParameters != null)
            {
                for (int channel = 0; channel < imageFileHelper.NumChannels; channel++)
                {
                    // only update min/max if values are not set
                    var parameters = (ChannelParameters)MultiChannelParameters.Channels[channel];
                    if(parameters.PixelMin < 0)
                    {
                        parameters.PixelMin = GrayMin / parameters.CameraScale;
                    }
                    if (parameters.PixelMax < 0)
                    {
                        parameters.PixelMax = GrayMax / parameters.CameraScale;
                    }
                }
            }

            if (ApplyToAll)
            {
                Result = DialogResult.ImportAll;
            }
            else
            {
                Result = DialogResult.Import;
            }

            ImportImage?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ImportImage;
        
        /// <summary>
        /// Image name.
        /// </summary>
        public string ImageName
        {
            get
            {
                return imageName;
            }
            private set
            {
                if (imageName != value)
                {
                    imageName = value;
                    OnPropertyChanged(nameof(ImageName));
                }
            }
        }

        /// <summary>
        /// Source for image on left.
        /// </summary>
        public BitmapSource ImageSource
        {
            get
            {
                return imageSource;
            }
            private set
            {
                if (imageSource != value)
                {
                    imageSource = value;
                    OnPropertyChanged(nameof(ImageSource));
                }
            }
        }

        /// <summary>
        /// The histogram to display for the image.
        /// </summary>
        public Histogram Histogram
        {
            get
            {
                return histogram;
            }
            private set
            {
                histogram = value;
                OnPropertyChanged(nameof(Histogram));
            }
        }

        /// <summary>
        /// Used to control pixel data panel visibility.
        /// </summary>
        public bool UseAdjustedImage => (PixelDepth == 8) || (PixelDepth == 16);

        /// <summary>
        /// Used to control pixel data panel visibility.
        /// </summary>
        public bool UseNormalImage => (PixelDepth != 8) && (PixelDepth != 16);

        /// <summary>
        /// Flag to control visibility of right hand panel in xaml.
        /// </summary>
        public bool RightPanelVisible => CurrentChannelVisible || CurrentTimeFrameVisible || CurrentZPlaneVisible;

        /// <summary>
        /// Used internally to show adjusted vs unadjusted image panels in xaml.
        /// </summary>
        public int PixelDepth
        {
            get
            {
                return pixelDepth;
            }
            private set
            {
                if (pixelDepth != value)
                {
                    pixelDepth = value;
                    OnPropertyChanged(nameof(PixelDepth));
                    OnPropertyChanged(nameof(UseNormalImage));
                    OnPropertyChanged(nameof(UseAdjustedImage));
                    OnPropertyChanged(nameof(RightPanelVisible));
                    // RangeMax is set before the gray limits so that GrayMaxFloat and GrayMinFloat
                    // are computed against the new range. For example, 16-bit gives 0..65535 and
                    // everything else gives 0..255.
                    RangeMax = (pixelDepth == 16) ? 65535 : 255;
                    RangeMin = 0;
                    GrayMax = RangeMax;
                    GrayMin = RangeMin;
                }
            }
        }

        /// <summary>
        /// Used internally to set max color from current base channel.
        /// </summary>
        public Color SliderMaxColor
        {
            get
            {
                return sliderMaxColor;
            }
            private set
            {
                if (sliderMaxColor != value)
                {
                    sliderMaxColor = value;
                    OnPropertyChanged(nameof(SliderMaxColor));
                }
            }
        }

        public double GrayMinFloat
        {
            get
            {
                return grayMinFloat;
            }
            set
            {
                // A tolerance of 1e-4 avoids raising notifications for tiny rounding changes in
                // the normalized value.
                if (!Decimal.DoubleEqualsWithDelta(value, grayMinFloat, 1e-4))
                {
                    grayMinFloat = value;
                    OnPropertyChanged(nameof(GrayMinFloat));
                }
            }
        }

        public double GrayMaxFloat
        {
            get
            {
                return grayMaxFloat;
            }
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, grayMaxFloat, 1e-4))
                {
                    grayMaxFloat = value;
                    OnPropertyChanged(nameof(GrayMaxFloat));
                }
            }
        }

        /// <summary>
        /// Used internally to detect change in GrayMax slider.
        /// </summary>
        public double GrayMax
        {
            get
            {
                return grayMax;
            }
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, grayMax))
                {
                    grayMax = value;
                    // Limits are whole pixel values whenever the range is positive. If the new
                    // maximum falls below the minimum, the minimum is pulled down to match, so
                    // GrayMin <= GrayMax always holds after a set.
                    if (RangeMax > 0)
                    {
                        grayMax = Math.Floor(grayMax);
                    }
                    if (grayMax < grayMin)
                    {
                        GrayMin = grayMax;
                    }
                    OnPropertyChanged(nameof(GrayMax));

                    // GrayMaxFloat is the normalized position in the range. For example, with a
                    // range of 0..255 and GrayMax 51, the result is 0.2.
                    GrayMaxFloat = (GrayMax - RangeMin) / (RangeMax - RangeMin);

                    // The limit is stored per channel in raw units, as the slider value divided by
                    // CameraScale. For example, GrayMax 1000 with CameraScale 4 stores PixelMax
                    // 250.
                    if(MultiChannelParameters != null)
                    {
                        var currentChannelParams = (ChannelParameters)MultiChannelParameters.Channels[currentChannel];
                        currentChannelParams.PixelMax = GrayMax / currentChannelParams.CameraScale;
                    }
                }
            }
        }

        /// <summary>
        /// Used internally to detect change in GrayMin slider.
        /// </summary>
        public double GrayMin
        {
            get
            {
                return grayMin;
            }
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, grayMin))
                {
                    grayMin = value;
                    if (RangeMax > 0)
                    {
                        grayMin = Math.Floor(grayMin);
                    }
                    // A minimum set above the maximum pushes the maximum up to the same value.
                    if (grayMin > grayMax)
                    {
                        GrayMax = grayMin;
                    }
                    OnPropertyChanged(nameof(GrayMin));

                    GrayMinFloat = (GrayMin - RangeMin) / (RangeMax - RangeMin);

                    if (MultiChannelParameters != null)
                    {
                        var currentChannelParams = (ChannelParameters)MultiChannelParameters.Channels[currentChannel];
                        currentChannelParams.PixelMin = GrayMin / currentChannelParams.CameraScale;
                    }
                }
            }
        }

        public double RangeMax
        {
            get
            {
                return rangeMax;
            }
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, rangeMax))
                {
                    rangeMax = value;
                    // The slider steps are 10% and 1% of the range, floored to whole numbers when
                    // the range is above 1. For example, 65535 gives a LargeChange of 6553 and a
                    // SmallChange of 655, and 255 gives 25 and 2.
                    var dRange = 0.1 * rangeMax;
                    var delta = 0.01 * rangeMax;
                    if (rangeMax > 1)
                    {
                        LargeChange = Math.Floor(dRange);
                        SmallChange = Math.Floor(delta);
                    }
                    else
                    {
                        LargeChange = dRange;
                        SmallChange = delta;
                    }
                    OnPropertyChanged(nameof(RangeMax));
                }
            }
        }

        public double RangeMin
        {
            get
            {
                return rangeMin;
            }
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, rangeMin))
                {
                    rangeMin = value;
                    OnPropertyChanged(nameof(RangeMin));
                }
            }
        }

        public double SmallChange
        {
            get
            {
                return smallChange;
            }
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, smallChange))
                {
                    smallChange = value;
                    OnPropertyChanged(nameof(SmallChange));
                }
            }
        }

        public double LargeChange
        {
            get
            {
                return largeChange;
            }
            set
            {
                if (!Decimal.DoubleEqualsWithDelta(value, largeChange))
                {
                    largeChange = value;
                    OnPropertyChanged(nameof(LargeChange));
                }
            }
        }

        public int ViewWidth
        {
            get
            {
                return viewWidth;
            }
            private set
            {
                if (viewWidth != value)
                {
                    viewWidth = value;
                    OnPropertyChanged(nameof(ViewWidth));
                }
            }
        }

        public int NumChannels
        {
            get
            {
                return numChannels;
            }
            private set
            {
                if (numChannels != value)
                {
                    numChannels = value;
                    OnPropertyChanged(nameof(NumChannels));
                    // The channel selector is only shown when there is more than one channel.
                    // MaxChannel is the last valid zero-based index.
                    CurrentChannelVisible = (NumChannels > 1);
                    MaxChannel = NumChannels - 1;
                }
            }
        }

        public int MaxChannel
        {
            get
            {
                return maxChannel;
            }
            private set
            {
                if (maxChannel != value)
                {
                    maxChannel = value;
                    OnPropertyChanged(nameof(MaxChannel));
                }
            }
        }

        public int CurrentChannel
        {
            get
            {
                return currentChannel;
            }
            set
            {
                if (currentChannel != value)
                {
                    currentChannel = value;
                    OnPropertyChanged(nameof(CurrentChannel));
                    // Negative values only record the index, without touching parameters or the
                    // preview, which the forced update in Initialize relies on.
                    if (currentChannel >= 0)
                    {
                        if(this.MultiChannelParameters != null)
                        {
                            var currentChannelParams = (ChannelParameters)MultiChannelParameters.Channels[currentChannel];
                            // only update min/max if values are not set
                            if (currentChannelParams.PixelMin >= 0)
                            {
                                GrayMin = currentChannelParams.PixelMin * currentChannelParams.CameraScale;
                            }
                            else
                            {
                                currentChannelParams.PixelMin = GrayMin / currentChannelParams.CameraScale;
                            }
                            if (currentChannelParams.PixelMax >= 0)
                            {
                                GrayMax = currentChannelParams.PixelMax * currentChannelParams.CameraScale;
                            }
                            else
                            {
                                currentChannelParams.PixelMax = GrayMax / currentChannelParams.CameraScale;
                            }
                        }
                      
                        // The helper's channel must be set before UpdateImage, because UpdateImage
                        // reads parts and picks its histogram by imageFileHelper.CurrentChannel.
                        imageFileHelper.CurrentChannel = value;
                        UpdateImage();
                        SliderMaxColor = imageFileHelper.ChannelColors[value];
                    }
                }
            }
        }

        /// <summary>
        /// Used to control UI visibility.
        /// </summary>
        public bool CurrentChannelVisible
        {
            get
            {
                return currentChannelVisible;
            }
            private set
            {
                if (currentChannelVisible != value)
                {
                    currentChannelVisible = value;
                    OnPropertyChanged(nameof(CurrentChannelVisible));
                    OnPropertyChanged(nameof(RightPanelVisible));
                }
            }
        }

        public int NumZPlanes
        {
            get
            {
                return numZPlanes;
            }
            private set
            {
                if (numZPlanes != value)
                {
                    numZPlanes = value;
                    OnPropertyChanged(nameof(NumZPlanes));
                    CurrentZPlaneVisible = (NumZPlanes > 1);
                    MaxZPlane = NumZPlanes - 1;
                }
            }
        }

        public int MaxZPlane
        {
            get
            {
                return maxZPlane;
            }
            private set
            {
                if (maxZPlane != value)
                {
                    maxZPlane = value;
                    OnPropertyChanged(nameof(MaxZPlane));
                }
            }
        }

        public int CurrentZPlane
        {
            get
            {
                return currentZPlane;
            }
            set
            {
                if (currentZPlane != value)
                {
                    currentZPlane = value;
                    OnPropertyChanged(nameof(CurrentZPlane));
                    // The helper is updated before the preview is rebuilt, so the new plane is the
                    // one that gets read.
                    imageFileHelper.CurrentZPlane = value;
                    UpdateImage();
                }
            }
        }

        /// <summary>
        /// Used to control UI visibility.
        /// </summary>
        public bool CurrentZPlaneVisible
        {
            get
            {
                return currentZPlaneVisible;
            }
            private set
            {
                if (currentZPlaneVisible != value)
                {
                    currentZPlaneVisible = value;
                    OnPropertyChanged(nameof(CurrentZPlaneVisible));
                    OnPropertyChanged(nameof(RightPanelVisible));
                }
            }
        }

        public int NumTimeFrames
        {
            get
            {
                return numTimeFrames;
            }
            private set
            {
                if (numTimeFrames != value)
                {
                    numTimeFrames = value;
                    OnPropertyChanged(nameof(NumTimeFrames));
                    CurrentTimeFrameVisible = (NumTimeFrames > 1);
                    MaxTimeFrame = NumTimeFrames - 1;
                }
            }
        }

        public int MaxTimeFrame
        {
            get
            {
                return maxTimeFrame;
            }
            private set
            {
                if (maxTimeFrame != value)
                {
                    maxTimeFrame = value;
                    OnPropertyChanged(nameof(MaxTimeFrame));
                }
            }
        }

        public int CurrentTimeFrame
        {
            get
            {
                return currentTimeFrame;
            }
            set
            {
                if (currentTimeFrame != value)
                {
                    currentTimeFrame = value;
                    OnPropertyChanged(nameof(CurrentTimeFrame));
                    // The helper is updated before the preview is rebuilt, so the new frame is the
                    // one that gets read.
                    imageFileHelper.CurrentTimeFrame = value;
                    UpdateImage();
                }
            }
        }

        /// <summary>
        /// Used to control UI visibility.
        /// </summary>
        public bool CurrentTimeFrameVisible
        {
            get
            {
                return currentTimeFrameVisible;
            }
            private set
            {
                if (currentTimeFrameVisible != value)
                {
                    currentTimeFrameVisible = value;
                    OnPropertyChanged(nameof(CurrentTimeFrameVisible));
                    OnPropertyChanged(nameof(RightPanelVisible));
                }
            }
        }

        public MultiChannelPreprocessParameters MultiChannelParameters
        {
            get
            {
                return multiChannelParameters;
            }
            private set
            {
                if (multiChannelParameters != value)
                {
                    multiChannelParameters = value;
                    OnPropertyChanged(nameof(MultiChannelParameters));
                }
            }
        }

        /// <summary>
        /// Used internally to store transform matrix.
        /// </summary>
        public Matrix ImportMatrix
        {
            get
            {
                return importMatrix;
            }
            set
            {
                // Assigning a different matrix rebuilds the whole preview from the file, unlike
                // the rotate and flip commands, which only wrap the existing bitmap.
                if (importMatrix != value)
                {
                    importMatrix = value;
                    UpdateImage();
                }
            }
        }

        public DialogResult Result
        {
            get
            {
                return result;
            }
            private set
            {
                if (result != value)
                {
                    result = value;
                    OnPropertyChanged(nameof(Result));
                }
            }
        }

        /// <summary>
        /// Use to abort an image (matrix manipulation) processing.
        /// </summary>
        public void CancelImageUpdate()
        {
            // The flag is only read between image parts in UpdateImage. OnImageUpdateStart clears
            // it, so a cancel only affects the update that is currently running.
            imageUpdateCancelled = true;
        }

        public event EventHandler ImageUpdateStart;

        public event EventHandler ImageUpdateFinish;

        public event EventHandler<EventArgs<double>> ImageUpdateProgressChanged;

        private void OnImageUpdateStart()
        {
            // The flag is cleared here, so a cancel left over from an earlier update does not stop
            // the new one.
            imageUpdateCancelled = false;
            ImageUpdateStart?.Invoke(this, EventArgs.Empty);
        }

        private void OnImageUpdateFinish()
        {
            ImageUpdateFinish?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Here to handle multi-threaded proxy for image update finish.
        /// We get a cross-thread exception otherwise.
        /// </summary>
        /// <param name="progress">progress value between 0.0 and 1.0, inclusive</param>
        private void OnImageUpdateProgressChanged(double progress)
        {
            ImageUpdateProgressChanged?.Invoke(this, new EventArgs<double>(progress));
        }
    }
}
