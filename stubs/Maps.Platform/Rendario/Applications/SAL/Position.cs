// Stand-in for the stage abstraction layer's position: quantities per axis, null where unknown.
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    public class Position
    {
        public Position()
        {
        }

        public Position(Length x, Length y, Length z, Angle r, Angle t)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            T = t;
        }

        public Length X { get; set; }

        public Length Y { get; set; }

        public Length Z { get; set; }

        public Angle R { get; set; }

        public Angle T { get; set; }

        public bool HasR => R != null;

        public bool HasZ => Z != null;

        public Rendario.Applications.Perseus.Base.Types.Position ToBaseType()
        {
            return new Rendario.Applications.Perseus.Base.Types.Position(X?.ToBaseType(), Y?.ToBaseType(), Z?.ToBaseType(), R?.ToBaseType(), T?.ToBaseType(), null);
        }
    }
}
