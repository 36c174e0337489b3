// Stand-in for the stage abstraction layer's rectangle of lengths, placed by its top-left corner on the stage (Y up).
using Rendario.Types;

namespace Rendario.Applications.SAL
{
    public class RectangleLength
    {
        public RectangleLength(Length x, Length y, Length width, Length height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Length X { get; }

        /// <summary>The top edge.</summary>
        public Length Y { get; }

        public Length Width { get; }

        public Length Height { get; }

        public Length Left => X;

        public Length Top => Y;

        public Length Right => X + Width;

        public Length Bottom => Y - Height;

        public PointLength Location => new PointLength(X, Y);
    }
}
