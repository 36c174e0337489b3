// Stand-in for the imaging library's raw image: a pixel buffer in memory with its size and encoding.
using System;

namespace Rendario.Stitching.Types
{
    public class RawImage : IDisposable
    {
        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
        {
            Descriptor = new ImageDescriptor(width, height, encoding, bits);
            AccessMode = access;
            Pixels = new byte[Descriptor.Stride * height];
        }

        public enum Encoding
        {
            ENC_UNSIGNED8,
            ENC_UNSIGNED16,
            ENC_UNSIGNED16_BGRx,
            ENC_SIGNED32BIT_COLOR,
        }

        public enum Access
        {
            ACCESS_READ,
            ACCESS_READ_WRITE,
        }

        public ImageDescriptor Descriptor { get; }

        public Access AccessMode { get; }

        /// <summary>The rows of pixels, Descriptor.Stride bytes each; null once disposed.</summary>
        public byte[] Pixels { get; private set; }

        /// <summary>The image as its pixel bytes, as byte buffers are handed on.</summary>
        public static implicit operator byte[](RawImage image)
        {
            return image?.Pixels;
        }

        public void Dispose()
        {
            Pixels = null;
        }

        public class ImageDescriptor
        {
            public ImageDescriptor(int width, int height, Encoding encoding, int bits)
            {
                Width = width;
                Height = height;
                Encoding = encoding;
                Bits = bits;
            }

            public int Width { get; }

            public int Height { get; }

            public Encoding Encoding { get; }

            /// <summary>Significant bits of each sample.</summary>
            public int Bits { get; }

            public int BytesPerPixel
            {
                get
                {
                    switch (Encoding)
                    {
                        case Encoding.ENC_UNSIGNED8:
                            return 1;
                        case Encoding.ENC_UNSIGNED16:
                            return 2;
                        case Encoding.ENC_UNSIGNED16_BGRx:
                            return 8;
                        default:
                            return 4;
                    }
                }
            }

            public int Stride => Width * BytesPerPixel;
        }
    }
}
