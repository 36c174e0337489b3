// Stand-in for the application core's large image that gives reduced previews. The stand-in does no resampling: the
// preview is a new, blank image of the reduced size in the image's encoding.
using System;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Project
{
    public class LargeRawImage
    {
        private readonly RawImage image;

        public LargeRawImage(RawImage image)
        {
            this.image = image;
        }

        /// <summary>A new image at most <paramref name="maxWidth"/> wide, in the image's aspect ratio.</summary>
        public RawImage GetPreview(int maxWidth)
        {
            int width = Math.Min(maxWidth, image.Descriptor.Width);
            int height = Math.Max(1, image.Descriptor.Height * width / image.Descriptor.Width);
            return new RawImage(width, height, image.Descriptor.Encoding, image.Descriptor.Bits, RawImage.Access.ACCESS_READ_WRITE);
        }
    }
}
