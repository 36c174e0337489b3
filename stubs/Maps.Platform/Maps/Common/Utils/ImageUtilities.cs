// Stand-in for the plug-in framework's image helpers: row strides, bitmap to raw image copies and pasting one raw image into another.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rendario.Stitching.Types;

namespace Maps.Common.Utils
{
    public static class ImageUtilities
    {
        /// <summary>The bytes of a pixel row, padded to a multiple of four.</summary>
        public static int GetStride(int width, int bytesPerPixel)
        {
            return (width * bytesPerPixel + 3) / 4 * 4;
        }

        /// <summary>Copies the bitmap's pixels into the raw image in its encoding; colour goes to grey as the mean of red, green and blue.</summary>
        public static void Bitmap2RawImage(Bitmap bitmap, RawImage image)
        {
            RawImage.ImageDescriptor descriptor = image.Descriptor;
            int width = Math.Min(bitmap.Width, descriptor.Width);
            int height = Math.Min(bitmap.Height, descriptor.Height);
            int shift = Math.Max(0, descriptor.Bits - 8);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[bitmap.Width * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    int rowStart = y * descriptor.Stride;
                    for (int x = 0; x < width; x++)
                    {
                        byte blue = row[x * 4];
                        byte green = row[x * 4 + 1];
                        byte red = row[x * 4 + 2];
                        byte alpha = row[x * 4 + 3];
                        int target = rowStart + x * descriptor.BytesPerPixel;
                        switch (descriptor.Encoding)
                        {
                            case RawImage.Encoding.ENC_UNSIGNED8:
                                image.Pixels[target] = (byte)((red + green + blue) / 3);
                                break;
                            case RawImage.Encoding.ENC_UNSIGNED16:
                                WriteUInt16(image.Pixels, target, ((red + green + blue) / 3) << shift);
                                break;
                            case RawImage.Encoding.ENC_UNSIGNED16_BGRx:
                                WriteUInt16(image.Pixels, target, blue << shift);
                                WriteUInt16(image.Pixels, target + 2, green << shift);
                                WriteUInt16(image.Pixels, target + 4, red << shift);
                                WriteUInt16(image.Pixels, target + 6, alpha << shift);
                                break;
                            default:
                                Array.Copy(row, x * 4, image.Pixels, target, 4);
                                break;
                        }
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>Copies source into target with its top left corner at location, clipped to the target; both have the same encoding.</summary>
        public static void PasteImage(RawImage target, Point location, RawImage source)
        {
            RawImage.ImageDescriptor to = target.Descriptor;
            RawImage.ImageDescriptor from = source.Descriptor;
            int left = Math.Max(0, location.X);
            int right = Math.Min(to.Width, location.X + from.Width);
            if (right <= left)
            {
                return;
            }
            for (int y = Math.Max(0, location.Y); y < Math.Min(to.Height, location.Y + from.Height); y++)
            {
                int sourceOffset = (y - location.Y) * from.Stride + (left - location.X) * from.BytesPerPixel;
                Array.Copy(source.Pixels, sourceOffset, target.Pixels, y * to.Stride + left * to.BytesPerPixel, (right - left) * to.BytesPerPixel);
            }
        }

        private static void WriteUInt16(byte[] pixels, int offset, int value)
        {
            value = Math.Min(value, ushort.MaxValue);
            pixels[offset] = (byte)value;
            pixels[offset + 1] = (byte)(value >> 8);
        }
    }
}
