// Stand-in for the application core's angle quantity, in radians.
using System;

namespace Rendario.Common.Quantities
{
    [System.ComponentModel.TypeConverter(typeof(Rendario.Types.AngleConverter))]
    public class Angle : Quantity
    {
        public Angle(double radians)
            : base(radians)
        {
        }

        public Angle(double value, AngleUnit unit)
            : base(unit == AngleUnit.Radians ? value : value * Math.PI / 180.0)
        {
        }

        public double GetValue(AngleUnit unit) => unit == AngleUnit.Radians ? Value : Value * 180.0 / Math.PI;

        public static Angle operator +(Angle a, Angle b) => new Angle(a.Value + b.Value);

        public static Angle operator -(Angle a, Angle b) => new Angle(a.Value - b.Value);

        public static Angle operator -(Angle a) => new Angle(-a.Value);

        public Rendario.Applications.Perseus.Project.AngleValue ToPluginType() => new Rendario.Applications.Perseus.Project.AngleValue(Value);

        public Rendario.Applications.Perseus.Base.Types.Angle ToBaseType() => Rendario.Applications.Perseus.Base.Types.Angle.FromRadians(Value);

        public Rendario.Types.Angle ToFeiType() => new Rendario.Types.Angle(Value, Rendario.Types.AngleUnit.Radians);

        public Rendario.Types.Angle ToRendarioType() => new Rendario.Types.Angle(Value, Rendario.Types.AngleUnit.Radians);
    }
}
