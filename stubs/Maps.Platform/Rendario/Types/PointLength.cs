// Stand-in for the application core's point of lengths.
namespace Rendario.Types
{
    public class PointLength
    {
        public static readonly PointLength Empty = new PointLength(Length.Zero, Length.Zero);

        public PointLength()
            : this(Length.Zero, Length.Zero)
        {
        }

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

        /// <summary>A point given in meters.</summary>
        public static explicit operator PointLength(System.Windows.Point point) => new PointLength(point.X, point.Y, LinearUnit.Meters);

        public static PointLength operator +(PointLength a, PointLength b) => new PointLength(a.X + b.X, a.Y + b.Y);

        public static PointLength operator -(PointLength a, PointLength b) => new PointLength(a.X - b.X, a.Y - b.Y);

        /// <summary>The stage position of this point, its other axes unknown.</summary>
        public Rendario.Applications.Perseus.Base.Types.Position ToBaseType()
        {
            return new Rendario.Applications.Perseus.Base.Types.Position(X.ToBaseType(), Y.ToBaseType());
        }
    }
}
