// Stand-in for the application core's base angle value, kept in radians.
using System;
using System.Globalization;

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Angle
    {
        public static readonly Angle Empty = default(Angle);

        private Angle(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }

        public double Degrees => Radians * 180.0 / Math.PI;

        public static Angle FromDegrees(double degrees) => new Angle(degrees * Math.PI / 180.0);

        public static Angle FromRadians(double radians) => new Angle(radians);

        public static Angle operator +(Angle a, Angle b) => new Angle(a.Radians + b.Radians);

        public static Angle operator -(Angle a, Angle b) => new Angle(a.Radians - b.Radians);

        public static Angle operator -(Angle a) => new Angle(-a.Radians);

        public static bool operator ==(Angle a, Angle b) => a.Radians == b.Radians;

        public static bool operator !=(Angle a, Angle b) => a.Radians != b.Radians;

        public override bool Equals(object obj) => obj is Angle other && other.Radians == Radians;

        public override int GetHashCode() => Radians.GetHashCode();

        public Rendario.Types.Angle ToRendarioType() => new Rendario.Types.Angle(Radians);

        public Rendario.Types.Angle ToFeiType() => new Rendario.Types.Angle(Radians);

        public Rendario.Applications.Perseus.Project.AngleValue ToPluginType() => new Rendario.Applications.Perseus.Project.AngleValue(Radians);

        public Rendario.Common.Quantities.Angle ToQuantity() => new Rendario.Common.Quantities.Angle(Radians);

        public override string ToString() => Degrees.ToString(CultureInfo.InvariantCulture) + "°";
    }
}
