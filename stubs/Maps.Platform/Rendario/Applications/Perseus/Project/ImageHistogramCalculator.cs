// Stand-in for the application core's histogram calculator of an image read in parts of 8-bit pixels.
namespace Rendario.Applications.Perseus.Project
{
    public class ImageHistogramCalculator
    {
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
