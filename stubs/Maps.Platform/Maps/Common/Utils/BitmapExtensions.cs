// Stand-in for the plug-in framework's bitmap conversions: GDI+ bitmaps and raw images to WPF, and GDI+ bitmaps to TIFF rasters.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using Rendario.Stitching.Types;

namespace Maps.Common.Utils
{
    public static class BitmapExtensions
    {
        public static BitmapSource GetBitmapSource(this Bitmap bitmap)
        {
            return bitmap.ToBitmapSource();
        }

        /// <summary>A frozen WPF copy of the bitmap's pixels (16 bit grey, 8 bit grey, 24 and 32 bit colour; other formats as 32 bit colour).</summary>
        public static BitmapSource ToBitmapSource(this Bitmap bitmap)
        {
            System.Windows.Media.PixelFormat format;
            switch (bitmap.PixelFormat)
            {
                case PixelFormat.Format16bppGrayScale:
                    format = System.Windows.Media.PixelFormats.Gray16;
                    break;
                case PixelFormat.Format8bppIndexed:
                    format = System.Windows.Media.PixelFormats.Gray8;
                    break;
                case PixelFormat.Format24bppRgb:
                    format = System.Windows.Media.PixelFormats.Bgr24;
                    break;
                case PixelFormat.Format32bppRgb:
                    format = System.Windows.Media.PixelFormats.Bgr32;
                    break;
                case PixelFormat.Format32bppArgb:
                    format = System.Windows.Media.PixelFormats.Bgra32;
                    break;
                default:
                    using (Bitmap argb = bitmap.Clone(new Rectangle(Point.Empty, bitmap.Size), PixelFormat.Format32bppArgb))
                    {
                        return argb.ToBitmapSource();
                    }
            }
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                BitmapSource source = BitmapSource.Create(bitmap.Width, bitmap.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, format, null,
                    data.Scan0, data.Stride * bitmap.Height, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>A frozen WPF copy of the raw image (16 bit colour is reduced to 8 bit).</summary>
        public static BitmapSource ToBitmapSource(this RawImage image)
        {
            RawImage.ImageDescriptor descriptor = image.Descriptor;
            byte[] pixels = image.Pixels;
            int stride = descriptor.Stride;
            if (descriptor.Encoding == RawImage.Encoding.ENC_UNSIGNED16_BGRx)
            {
                stride = descriptor.Width * 4;
                pixels = new byte[stride * descriptor.Height];
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = image.Pixels[i * 2 + 1];
                }
            }
            BitmapSource source = BitmapSource.Create(descriptor.Width, descriptor.Height, 96, 96, ToMediaPixelFormat(descriptor.Encoding), null, pixels, stride);
            source.Freeze();
            return source;
        }

        public static System.Windows.Media.PixelFormat ToMediaPixelFormat(RawImage.Encoding encoding)
        {
            switch (encoding)
            {
                case RawImage.Encoding.ENC_UNSIGNED8:
                    return System.Windows.Media.PixelFormats.Gray8;
                case RawImage.Encoding.ENC_UNSIGNED16:
                    return System.Windows.Media.PixelFormats.Gray16;
                default:
                    return System.Windows.Media.PixelFormats.Bgra32;
            }
        }

        /// <summary>
        /// The bitmap's pixels as 24 bit RGB rows without padding, for a TIFF tile; written into raster
        /// when given (it must hold width * height * 3 bytes), else into a new array.
        /// </summary>
        public static byte[] Convert32BGRATo24RGBRaster(this Bitmap bitmap, byte[] raster = null)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            raster = raster ?? new byte[width * height * 3];
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < width; x++)
                    {
                        int target = (y * width + x) * 3;
                        raster[target] = row[x * 4 + 2];
                        raster[target + 1] = row[x * 4 + 1];
                        raster[target + 2] = row[x * 4];
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return raster;
        }

        /// <summary>Encodes the image again as PNG and decodes it, so it no longer depends on its original decoder.</summary>
        public static BitmapSource Recode(this BitmapSource source)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
