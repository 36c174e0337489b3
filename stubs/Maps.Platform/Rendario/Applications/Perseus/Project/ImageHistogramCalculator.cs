// Stand-in for the application core's histogram calculator of an image read in parts of 8-bit pixels.
using System.Drawing;

namespace Rendario.Applications.Perseus.Project
{
    public class ImageHistogramCalculator
    {
        /// <summary>The channel metadata that names the colour component a channel shows (Grey, Red, Green, Blue).</summary>
        public const string ComponentKey = "Component";

        private readonly long[] bins = new long[256];
        private int pixelMin = 255;
        private int pixelMax;

        /// <summary>The histogram of the pixels added since the last Reset.</summary>
        public Histogram Histogram => new Histogram((long[])bins.Clone(), 0, 255, (ushort)(pixelMin <= pixelMax ? pixelMin : 0), (ushort)pixelMax);

        public void Reset()
        {
            System.Array.Clear(bins, 0, bins.Length);
            pixelMin = 255;
            pixelMax = 0;
        }

        /// <summary>Adds the pixels of one colour component of the image (grey: their brightness).</summary>
        public void AddBitmap(Bitmap image, string component)
        {
            byte[] buffer = new byte[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    buffer[y * image.Width + x] = component == "Red" ? pixel.R : component == "Green" ? pixel.G : component == "Blue" ? pixel.B : (byte)((pixel.R + pixel.G + pixel.B) / 3);
                }
            }
            AddBitmapBuffer(buffer);
        }

        public void AddBitmapBuffer(byte[] buffer)
        {
            foreach (byte pixel in buffer)
            {
                bins[pixel]++;
                if (pixel < pixelMin)
                {
                    pixelMin = pixel;
                }
                if (pixel > pixelMax)
                {
                    pixelMax = pixel;
                }
            }
        }
    }
}
