// Stand-in for the application core's angle, kept in radians.
using System;
using System.Globalization;

namespace Rendario.Types
{
    [System.ComponentModel.TypeConverter(typeof(AngleConverter))]
    public class Angle : UnitBase<AngleUnit, Angle>
    {
        public static readonly Angle Empty = new Angle(0);

        public Angle(double radians)
            : base(radians)
        {
        }

        public Angle(double value, AngleUnit unit)
            : base(unit == AngleUnit.Degrees ? value * Math.PI / 180.0 : value)
        {
        }

        public double Radians => RawValue;

        public double Degrees => GetValue(AngleUnit.Degrees);

        public static Angle FromDegrees(double degrees) => new Angle(degrees, AngleUnit.Degrees);

        public static Angle FromRadians(double radians) => new Angle(radians);

        public override double GetValue(AngleUnit unit) => unit == AngleUnit.Degrees ? RawValue * 180.0 / Math.PI : RawValue;

        public static Angle operator +(Angle a, Angle b) => new Angle(a.RawValue + b.RawValue);

        public static Angle operator -(Angle a, Angle b) => new Angle(a.RawValue - b.RawValue);

        public static Angle operator -(Angle a) => new Angle(-a.RawValue);

        public static Angle operator *(Angle a, double b) => new Angle(a.RawValue * b);

        public static Angle operator /(Angle a, double b) => new Angle(a.RawValue / b);

        public Rendario.Applications.Perseus.Base.Types.Angle ToBaseType() => Rendario.Applications.Perseus.Base.Types.Angle.FromRadians(RawValue);

        public Rendario.Applications.Perseus.Project.AngleValue ToPluginType() => new Rendario.Applications.Perseus.Project.AngleValue(RawValue);

        public Rendario.Common.Quantities.Angle ToQuantity() => new Rendario.Common.Quantities.Angle(RawValue);

        public override string ToString() => GetValue(AngleUnit.Degrees).ToString(CultureInfo.InvariantCulture) + "°";

        /// <summary>The angle in degrees, the number in the given format.</summary>
        public string ToString(string format) => GetValue(AngleUnit.Degrees).ToString(format) + "°";
    }
}
