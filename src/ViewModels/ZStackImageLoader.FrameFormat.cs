using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Maps.UI.ViewModels
{
    public partial class ZStackImageLoader
    {
        /// <summary>
        /// Gives the frame in a format the image control shows directly: grey frames stay as they
        /// are, others become 32-bit BGRA. pixelDepth is the bits per channel of the source frame.
        /// </summary>
        private static BitmapSource ApplyFrame(BitmapFrame frame, out int pixelDepth)
        {
            PixelFormat format = frame.Format;
            bool isGray = format == PixelFormats.Gray8 || format == PixelFormats.Gray16 || format == PixelFormats.Gray32Float;
            pixelDepth = isGray ? format.BitsPerPixel : format.BitsPerPixel / System.Math.Max(1, format.Masks.Count);
            return isGray ? (BitmapSource)frame : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        }
    }
}
