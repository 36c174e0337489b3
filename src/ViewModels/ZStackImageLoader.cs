using System;
using System.IO;
using System.Windows.Media.Imaging;
using Rendario.Applications.Common;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Loader that loads TIFF images asynchronously
    /// </summary>
    public partial class ZStackImageLoader : Loader<ZStackImageLoadRequest, ZStackImage>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ZStackImageLoader"/> class.
        /// </summary>
        /// <param name="cache">The cache.</param>
        public ZStackImageLoader(ZStackImageCache cache) : base(cache)
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Adds the request.
        /// </summary>
        /// <param name="stackId">The stack identifier.</param>
        /// <param name="filename">The filename.</param>
        public void AddRequest(Guid stackId, string filename)
        {
            // Requests are tagged with the stack identifier so that each view model can later
            // remove or recognise only its own requests.
            AddRequest(new ZStackImageLoadRequest(stackId, filename));
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Loads the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The resulting image</returns>
        protected override ZStackImage Load(ZStackImageLoadRequest request)
        {
            try
            {
                // A missing file is not an error here; it yields a null result, which the view
                // model treats as "no image" rather than logging.
                if (!File.Exists(request.Filename))
                {
                    return null;
                }

                // When loading z-stacks, we cannot use a memory mapped file, since other instances may be modifying the same file and memory mapping
                // is not allowed with Read/Write access.  Using a stream allows other applications/instances to share read-only access to the file.
                using (Stream stream = new FileStream(request.Filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // OnLoad decodes all pixel data before the stream is closed by the using
                    // block, so the decoder does not depend on the file afterwards.
                    TiffBitmapDecoder decoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    int pixelDepth;
                    // Only the first frame is used; each plane is expected in its own file. The
                    // CachedBitmap copies the processed frame so it remains valid once the stream
                    // is disposed.
                    CachedBitmap image = new CachedBitmap(ApplyFrame(decoder.Frames[0], out pixelDepth), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    // Without freezing, the bitmap would belong to the loader thread and the UI
                    // thread could not render it.
                    image.Freeze(); // Make cross-thread accessible
                    return new ZStackImage(image, pixelDepth);
                }
            }
            catch (Exception exception)
            {
                // Any failure, including a decode error or a file locked for reading, is logged
                // and turned into a null result so the loader keeps running.
                Log.Error("Cannot load image: " + request.Filename, exception);
            }
            return null;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The settings for the ZStackBrowser
        /// </summary>
        public ZStackBrowserSettings Settings { get; set; }

        #endregion
    }

    /// <summary>
    /// Loader request
    /// </summary>
    public class ZStackImageLoadRequest : ImageLoadRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZStackImageLoadRequest"/> class.
        /// </summary>
        /// <param name="stackId">The stack identifier.</param>
        /// <param name="filename">the filename</param>
        public ZStackImageLoadRequest(Guid stackId, string filename) :
            base(filename)
        {
            // The stack identifier lets a shared loader route results and cancellations to the
            // view model that asked for them.
            StackId = stackId;
        }

        #region Properties

        /// <summary>
        /// The identifier of the stack this request is made from
        /// </summary>
        public Guid StackId { get; private set; }

        #endregion
    }

    /// <summary>
    /// Loaded z-stack image
    /// </summary>
    public class ZStackImage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZStackImage"/> class.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="pixelDepth">The pixel depth.</param>
        public ZStackImage(BitmapSource image, int pixelDepth)
        {
            Image = image;
            PixelDepth = pixelDepth;
        }

        #region Properties

        /// <summary>
        /// The image
        /// </summary>
        public BitmapSource Image { get; private set; }

        /// <summary>
        /// The pixel depth
        /// </summary>
        public int PixelDepth { get; private set; }

        #endregion
    }

    /// <summary>
    /// Cache with loaded images
    /// </summary>
    public class ZStackImageCache : Cache<ZStackImage>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZStackImageCache"/> class.
        /// </summary>
        /// <param name="capacity">The capacity.</param>
        public ZStackImageCache(long capacity) : base(capacity)
        {
        }

        #region Protected methods

        /// <summary>
        /// Gets the size.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>The size in bytes</returns>
        protected override long GetSize(ZStackImage image)
        {
            if (image != null)
            {
                // Size in bytes is height times width times bits per pixel over eight; for
                // example, 2048 by 2048 at 16 bits gives 8,388,608 bytes. The cast to long keeps
                // the product from overflowing int for large images.
                return image.Image.PixelHeight * (long)image.Image.PixelWidth * image.Image.Format.BitsPerPixel / 8;
            }
            // A null entry counts as zero bytes against the cache capacity.
            return 0;
        }

        #endregion
    }
}
