// Stand-in for the plug-in framework's live image frame: a pixel buffer with its size, depth and row stride.
using System;
using System.Drawing;

namespace Maps.Plugins.Interfaces.Services
{
    public class NewFrameAvailableEventArgs : EventArgs
    {
        public NewFrameAvailableEventArgs(IntPtr buffer, Size pixelSize, int pixelDepth, int stride, int pixelRangeMax)
        {
            Buffer = buffer;
            PixelSize = pixelSize;
            PixelDepth = pixelDepth;
            Stride = stride;
            PixelRangeMax = pixelRangeMax;
        }

        public IntPtr Buffer { get; }

        public Size PixelSize { get; }

        /// <summary>Bits per pixel: 8 or 16.</summary>
        public int PixelDepth { get; }

        /// <summary>Bytes per row.</summary>
        public int Stride { get; }

        public int PixelRangeMax { get; }
    }
}
