// Stand-in for the application core's size in lengths.
namespace Rendario.Types
{
    public class SizeLength
    {
        public SizeLength()
            : this(Length.Zero, Length.Zero)
        {
        }

        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        public SizeLength(double width, double height, LinearUnit unit)
            : this(new Length(width, unit), new Length(height, unit))
        {
        }

        public Length Width { get; set; }

        public Length Height { get; set; }

        public static SizeLength operator +(SizeLength a, SizeLength b) => new SizeLength(a.Width + b.Width, a.Height + b.Height);
    }
}
