// Stand-in for the application core's tile image tinting for tile alignment. The stand-in does no pixel work: it
// returns a new image of the same size, encoding and content.
using Maps.Common.Utils;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Project
{
    public class TransparentHelper
    {
        public RawImage MakeTransparent(RawImage image, TransparentColor color, double normalizedMin, double normalizedMax)
        {
            return CopyOf(image);
        }

        public RawImage MakeMinMax(RawImage image, double normalizedMin, double normalizedMax)
        {
            return CopyOf(image);
        }

        private static RawImage CopyOf(RawImage image)
        {
            var copy = new RawImage(image.Descriptor.Width, image.Descriptor.Height, image.Descriptor.Encoding, image.Descriptor.Bits, RawImage.Access.ACCESS_READ_WRITE);
            ImageUtilities.PasteImage(copy, new System.Drawing.Point(0, 0), image);
            return copy;
        }
    }
}
