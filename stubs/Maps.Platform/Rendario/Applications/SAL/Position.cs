// Stand-in for the stage abstraction layer's position: a value of quantities per axis, null where unknown; a copy changes on its own.
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    public struct Position
    {
        public Position(Length x, Length y, Length z, Angle r, Angle t)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            T = t;
            AT = null;
            BT = null;
        }

        public Length X { get; set; }

        public Length Y { get; set; }

        public Length Z { get; set; }

        public Angle R { get; set; }

        public Angle T { get; set; }

        /// <summary>The tilt about the first extra axis.</summary>
        public Angle AT { get; set; }

        /// <summary>The tilt about the second extra axis.</summary>
        public Angle BT { get; set; }

        public bool HasR => R != null;

        public bool HasZ => Z != null;

        public bool HasAT => AT != null;

        public Position Copy()
        {
            return this;
        }

        /// <summary>The rotation, zero where it is unknown.</summary>
        public Rendario.Types.Angle GetRotation()
        {
            return new Rendario.Types.Angle(R?.Value ?? 0);
        }

        public Rendario.Applications.Perseus.Base.Types.Position ToBaseType()
        {
            return new Rendario.Applications.Perseus.Base.Types.Position(X?.ToBaseType(), Y?.ToBaseType(), Z?.ToBaseType(), R?.ToBaseType(), T?.ToBaseType(), null);
        }

        public static bool operator ==(Position a, Position b) => a.Equals(b);

        public static bool operator !=(Position a, Position b) => !a.Equals(b);

        public override bool Equals(object obj)
        {
            return obj is Position other && Same(X, other.X) && Same(Y, other.Y) && Same(Z, other.Z) && Same(R, other.R) && Same(T, other.T) && Same(AT, other.AT) && Same(BT, other.BT);
        }

        public override int GetHashCode()
        {
            return (X?.Value ?? 0).GetHashCode() ^ (Y?.Value ?? 0).GetHashCode() ^ (R?.Value ?? 0).GetHashCode();
        }

        private static bool Same(Quantity a, Quantity b)
        {
            return a == null ? b == null : b != null && a.Value == b.Value;
        }
    }
}
