// Stand-in for the application core's scale bar layout: bar length in pixels, its label, font and the size of its box.
using System.Drawing;

namespace Rendario.Applications.Perseus.Project
{
    public class ScalebarProperties
    {
        public ScalebarProperties(int barLength, int barHeight, string label, Font font, Size boxSize, int margin)
        {
            BarLength = barLength;
            BarHeight = barHeight;
            Label = label;
            Font = font;
            BoxSize = boxSize;
            Margin = margin;
        }

        public int BarLength { get; }

        public int BarHeight { get; }

        public string Label { get; }

        public Font Font { get; }

        /// <summary>The size of the box behind bar and label.</summary>
        public Size BoxSize { get; }

        /// <summary>Space between the box and the image's edges, and inside the box.</summary>
        public int Margin { get; }

        /// <summary>The box's place in the bottom right corner of an image of this size.</summary>
        public Rectangle GetScalebarBRRectangleInImage(Size imageSize)
        {
            return GetScalebarBRRectangleInImage(new Rectangle(Point.Empty, imageSize));
        }

        public Rectangle GetScalebarBRRectangleInImage(Rectangle imageArea)
        {
            return new Rectangle(imageArea.Right - Margin - BoxSize.Width, imageArea.Bottom - Margin - BoxSize.Height, BoxSize.Width, BoxSize.Height);
        }
    }
}
