// Stand-in for the plug-in side's angle value, kept in radians.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public struct AngleValue
    {
        public AngleValue(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }

        public double Degrees => Radians * 180.0 / Math.PI;

        public Rendario.Applications.Perseus.Base.Types.Angle ToBaseType() => Rendario.Applications.Perseus.Base.Types.Angle.FromRadians(Radians);

        public Rendario.Common.Quantities.Angle ToQuantity() => new Rendario.Common.Quantities.Angle(Radians);

        public Rendario.Types.Angle ToFeiType() => new Rendario.Types.Angle(Radians);

        public Rendario.Types.Angle ToRendarioType() => new Rendario.Types.Angle(Radians);
    }
}
