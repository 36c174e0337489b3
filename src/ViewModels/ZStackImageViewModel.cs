/*
 * Shows one plane image of one tile for a z-stack browser and keeps it in step with a shared
 * ZStackImageLoader. Set picks the tile and plane and queues a load request tagged with this
 * instance's stackId. The loader's ResultAvailable event is filtered by that id, stores the result
 * in LoadedImage, and UpdateImageSource then chooses what ImageSource shows: the loaded image, a
 * blank placeholder when disabled, or nothing. Display settings such as Brightness are read
 * straight from the browser view model, and its change notifications are re-raised under this
 * view's property names. Dispose unhooks both event subscriptions and drops any queued requests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Media;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Types;
using Decimal = Maps.Common.Types.Decimal;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// One z-stack view, corresponding to one layer.
    /// </summary>
    public class ZStackImageViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ZStackImageViewModel"/> class.
        /// </summary>
        /// <param name="browserViewModel">The view models</param>
        /// <param name="imageLoader">The image loader.</param>
        public ZStackImageViewModel(ZStackBrowserViewModel browserViewModel, ZStackImageLoader imageLoader)
        {
            // Both subscriptions let the browser view model and the shared loader hold a reference
            // to this instance until Dispose removes them.
            this.browserViewModel = browserViewModel;
            browserViewModel.PropertyChanged += BrowserViewModel_PropertyChanged;
            this.imageLoader = imageLoader;
            this.imageLoader.ResultAvailable += ImageLoader_ResultAvailable;
        }
        #endregion

        #region Fields

        /// <summary>
        /// Unique per instance; every request sent to the shared loader carries it, so results and
        /// removals touch only this view's requests.
        /// </summary>
        private readonly Guid stackId = Guid.NewGuid();
        private ZStackBrowserViewModel browserViewModel;
        private TileLayer tileLayer;
        private TileData tile;
        private string fileSystemLocation = String.Empty;
        private readonly ZStackImageLoader imageLoader;
        private BitmapSource imageSource;
        private BitmapSource loadedImage;
        private int pixelDepth;
        private bool enabled = true;
        private int planeIndex;
        private System.Drawing.PointF position = new PointF(0, 0);
        private System.Drawing.SizeF size = new SizeF(0, 0);
        private int currentChannelIndex;
        /// <summary>
        /// Built once in the static constructor and shared by all instances as the placeholder
        /// shown while disabled.
        /// </summary>
        private static readonly BitmapSource disabledImageBitmap;
        private static readonly int disabledWidth = 1024;
        private static readonly int disabledHeight = 1024;
        /// <summary>
        /// Indexed1 uses one bit per pixel, so a 1024-pixel row needs 1024 / 8 = 128 bytes.
        /// </summary>
        private static readonly int disabledStride = 128;
        private double left;
        private double top;
        private double width;
        private double height;
        private bool disposed; // To detect redundant calls
        #endregion

        #region Static operations

        /// <summary>
        /// Maps browser property names to the names raised here; GrayMinFloat and GrayMaxFloat
        /// become GrayMin and GrayMax because the forwarding properties read the float values.
        /// Names not in the table are ignored.
        /// </summary>
        private static Dictionary<string, string> propertyChangedTable = new Dictionary<string, string>
                                                                    {
                                                                        {"Brightness", "Brightness"},
                                                                        {"Contrast", "Contrast"},
                                                                        {"Gamma", "Gamma"},
                                                                        {"GrayMinFloat", "GrayMin"},
                                                                        {"GrayMaxFloat", "GrayMax"},
                                                                        {"RangeMax", "RangeMax"}
                                                                    };

        static ZStackImageViewModel()
        {
            // 1024 rows of 128 bytes gives 131072 bytes. Every byte is zero, so every pixel uses
            // palette entry 0, which is black.
            byte[] pixels = new byte[disabledHeight * disabledStride];

            BitmapPalette palette = new BitmapPalette(new List<System.Windows.Media.Color>
                                                            {
                                                                Colors.Black,
                                                                Colors.Gray,
                                                                Colors.White
                                                            });

            // The buffer length must match height times stride, or Create throws.
            disabledImageBitmap = BitmapSource.Create(disabledWidth, disabledHeight, 100, 200, System.Windows.Media.PixelFormats.Indexed1, palette, pixels, disabledStride);

        }
        #endregion

        #region Operations

        private void ImageLoader_ResultAvailable(object sender, LoaderResultAvailableEventArgs<ZStackImageLoadRequest, ZStackImage> e)
        {
            // The loader is shared, so it raises this event for every view's requests; only
            // results carrying this view's stackId are used.
            if (e.Request.StackId == stackId)
            {
                // A null result means the file was missing or could not be decoded, and the stale
                // image is cleared.
                if (e.Result != null)
                {
                    LoadedImage = e.Result.Image;
                    PixelDepth = e.Result.PixelDepth;
                }
                else
                {
                    LoadedImage = null;
                }
                // Called even when LoadedImage did not change, because its setter refreshes only
                // on a change.
                UpdateImageSource();
            }
        }

        void BrowserViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string notifyingPropertyName;
            // The browser's name is mapped to the one this view exposes, so bindings on this view
            // see the new value.
            if (propertyChangedTable.TryGetValue(e.PropertyName, out notifyingPropertyName))
            {
               OnPropertyChanged(notifyingPropertyName);
            }
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // The fields are cleared directly, so no LoadedImage notification is raised. With tile
            // null, the PlaneIndex change below cannot queue a new load.
            tileLayer = null;
            tile = null;
            imageLoader.RemoveRequests(req => req.StackId == stackId);
            loadedImage = null;
            PlaneIndex = -1;
        }

        /// <summary>
        /// Clears the plane.
        /// </summary>
        /// <param name="index">The index.</param>
        public void ClearPlane(int index)
        {
            // Only the plane currently shown is affected, and only once a layer has been set.
            if (tileLayer != null && index == PlaneIndex)
            {
                LoadedImage = null;
            }
        }

        /// <summary>
        /// Clears the loaded content
        /// </summary>
        public void ClearLoadedContent()
        {
            LoadedImage = null;
        }

        /// <summary>
        /// Refreshes the image.
        /// </summary>
        public void RefreshImage()
        {
            UpdateLoaderQueue();
        }

        /// <summary>
        /// Sets the tile to the specified value.
        /// </summary>
        /// <param name="tileLayer">The tile layer that this tile belongs to.</param>
        /// <param name="column">The column.</param>
        /// <param name="row">The row.</param>
        /// <param name="fileSystemTilesLocation">The file system tiles location.</param>
        /// <param name="plane">The plane.</param>
        public void Set(TileLayer tileLayer, int column, int row, string fileSystemTilesLocation, int plane)
        {
            this.tileLayer = tileLayer;
            // The tile array is indexed column first, then row.
            tile = tileLayer.Tiles[column, row];
            fileSystemLocation = fileSystemTilesLocation;
            // Requests for the previous tile are dropped before the old image is cleared.
            imageLoader.RemoveRequests(req => req.StackId == stackId);
            LoadedImage = null;
            PlaneIndex = plane;
            // The PlaneIndex setter queues a load only when the plane changes, so this call makes
            // sure the new tile loads even on the same plane. When both run, each first removes
            // earlier requests, so one request stays queued.
            RefreshImage();
        }

        private void UpdateLoaderQueue()
        {
            // Planes below FirstPlaneIndex are never requested. The upper bound is not checked
            // here; UpdateImageSource handles planes past the end. Enabled is not checked either,
            // so loads still run while disabled.
            if (tile != null && tile.Acquired && PlaneIndex >= tileLayer.FirstPlaneIndex)
            {
                imageLoader.RemoveRequests(req => req.StackId == stackId);
                // Always asks for the last time frame, index TimeFrames - 1.
                string filename = tile.GetImageFilename(CurrentChannelIndex, PlaneIndex, tileLayer.TimeFrames - 1);
                if (!String.IsNullOrEmpty(filename))
                {
                    imageLoader.AddRequest(stackId, Path.Combine(fileSystemLocation, filename));
                } else
                {
                    // An empty filename means there is no image for this channel and plane, so the
                    // old content is cleared.
                    ClearLoadedContent();
                }
                
            }
        }

        private void UpdateImageSource()
        {
            // A plane is in range from FirstPlaneIndex up to FirstPlaneIndex + Planes - 1. For
            // example, with FirstPlaneIndex 2 and Planes 5, planes 2 to 6 show the loaded image.
            // Plane 7 while enabled shows nothing.
            if (Enabled &&
                tileLayer != null &&
                PlaneIndex >= tileLayer.FirstPlaneIndex &&
                PlaneIndex < tileLayer.FirstPlaneIndex + tileLayer.Planes)
            {
                ImageSource = loadedImage;
            }
            else if (!Enabled)
            {
                // The placeholder takes priority over everything else while disabled.
                ImageSource = disabledImageBitmap;
            }
            else
            {
                ImageSource = null;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether this this view model is enabled.  A disabled view model shows a placeholder image.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                // Turning the view back on refreshes the display from the image already loaded and
                // then queues a fresh load.
                if (value != enabled)
                {
                    enabled = value;
                    OnPropertyChanged("Enabled");
                    UpdateImageSource();
                    UpdateLoaderQueue();
                }
            }
        }

        /// <summary>
        /// The actual image source, from blank to content
        /// </summary>
        public BitmapSource ImageSource
        {
            get { return imageSource; }
            private set
            {
                // A reference comparison, so assigning the same bitmap again raises no
                // notification.
                if (imageSource != value)
                {
                    imageSource = value;
                    OnPropertyChanged("ImageSource");
                }
            }
        }

        /// <summary>
        /// The image loaded from the loader
        /// </summary>
        public BitmapSource LoadedImage
        {
            get { return loadedImage; }
            private set
            {
                // Any change of the loaded image is pushed on to ImageSource at once.
                if (loadedImage != value)
                {
                    loadedImage = value;
                    OnPropertyChanged("LoadedImage");
                    UpdateImageSource();
                }
            }
        }

        /// <summary>
        /// The pixel depth
        /// </summary>
        public int PixelDepth
        {
            // Set only from a loader result. A null result leaves the previous depth in place.
            get { return pixelDepth; }
            private set
            {
                if (pixelDepth != value)
                {
                    pixelDepth = value;
                    OnPropertyChanged("PixelDepth");
                }
            }
        }

        /// <summary>
        /// The row
        /// </summary>
        public int Row
        {
            // -1 signals that no tile is set, as after Clear.
            get { return tile == null ? -1 : tile.Row; }
        }

        /// <summary>
        /// The column
        /// </summary>
        public int Column
        {
            get { return tile == null ? -1 : tile.Column; }
        }

        /// <summary>
        /// The plane index
        /// </summary>
        public int PlaneIndex
        {
            get { return planeIndex; }
            set
            {
                // The display is updated first, so an out-of-range plane blanks at once. The
                // loader queue is updated second, so a valid plane gets a new request.
                if (planeIndex != value)
                {
                    planeIndex = value;
                    OnPropertyChanged("PlaneIndex");
                    UpdateImageSource();
                    UpdateLoaderQueue();
                }
            }
        }

        /// <summary>
        /// The position
        /// </summary>
        public PointF Position
        {
            get { return position; }
            set
            {
                if (position != value)
                {
                    position = value;
                    OnPropertyChanged("Position");
                }
            }
        }

        /// <summary>
        /// The size
        /// </summary>
        public SizeF Size
        {
            get { return size; }
            set
            {
                if (size != value)
                {
                    size = value;
                    OnPropertyChanged("Size");
                }
            }
        }

        /// <summary>
        /// The current channel index
        /// </summary>
        public int CurrentChannelIndex
        {
            get { return currentChannelIndex; }
            set
            {
                // A channel change queues no load by itself; RefreshImage has to be called to
                // fetch the image for the new channel.
                if (currentChannelIndex != value)
                {
                    currentChannelIndex = value;
                    OnPropertyChanged("CurrentChannelIndex");
                }
            }
        }

        /// <summary>
        /// The left
        /// </summary>
        public double Left
        {
            get { return left; }
            set
            {
                // Equality goes through the Decimal helper instead of comparing doubles directly,
                // and a notification is raised only when the helper reports a difference.
                if (!Decimal.DoubleEqualsWithPrecision(value, left, 0))
                {
                    left = value;
                    OnPropertyChanged("Left");
                }
            }
        }

        /// <summary>
        /// The top
        /// </summary>
        public double Top
        {
            get { return top; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(value, top, 0))
                {
                    top = value;
                    OnPropertyChanged("Top");
                }
            }
        }

        /// <summary>
        /// The width
        /// </summary>
        public double Width
        {
            get { return width; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(value, width, 0))
                {
                    width = value;
                    OnPropertyChanged("Width");
                }
            }
        }

        /// <summary>
        /// The height
        /// </summary>
        public double Height
        {
            get { return height; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(value, height, 0))
                {
                    height = value;
                    OnPropertyChanged("Height");
                }
            }
        }

        /// <summary>
        /// brightness
        /// </summary>
        public double Brightness
        {
            // These display values are read from the browser view model each time. Change
            // notifications reach bindings through propertyChangedTable.
            get { return browserViewModel.Brightness; }
        }

        /// <summary>
        /// Contrast
        /// </summary>
        public double Contrast
        {
            get { return browserViewModel.Contrast; }
        }

        /// <summary>
        /// Gamma
        /// </summary>
        public double Gamma
        {
            get { return browserViewModel.Gamma; }
        }

        /// <summary>
        /// GrayMin
        /// </summary>
        public double GrayMin
        {
            get { return browserViewModel.GrayMinFloat; }
        }

        /// <summary>
        /// GrayMax
        /// </summary>
        public double GrayMax
        {
            get { return browserViewModel.GrayMaxFloat; }
        }

        /// <summary>
        /// Range
        /// </summary>
        public double RangeMax
        {
            get { return browserViewModel.RangeMax; }
        }

        #endregion

        #region INotifyPropertyChanged members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate through ?. means a handler removed on another thread cannot
            // cause a null call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed because the subscriptions are already removed and nothing
            // is left for the finalizer to do.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        ///   <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Guarded so that repeated calls do nothing after the first.
            if (!disposed)
            {
                if (disposing)
                {
                    // Pending requests are removed first, so the loader does no more work for a
                    // view that is going away.
                    imageLoader.RemoveRequests(req => req.StackId == stackId);
                    imageLoader.ResultAvailable -= ImageLoader_ResultAvailable;
                    // Unsubscribing stops the browser view model from keeping this instance alive.
                    browserViewModel.PropertyChanged -= BrowserViewModel_PropertyChanged;
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ZStackImageViewModel()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
            if (!disposed)
            {
                // Passes false so that managed objects, such as the loader and the browser view
                // model, are not touched during finalization.
                Dispose(false);
            }
        }
        #endregion
    }
}
