// Stand-in for the application core's point of lengths.
namespace Rendario.Types
{
    public class PointLength
    {
        public static readonly PointLength Empty = new PointLength(Length.Zero, Length.Zero);

        public PointLength(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public PointLength(double x, double y, LinearUnit unit)
            : this(new Length(x, unit), new Length(y, unit))
        {
        }

        public Length X { get; set; }

        public Length Y { get; set; }
    }
}
