// Stand-in for the application core's length quantity, in meters.
using System;
using Rendario.Common.Types;

namespace Rendario.Common.Quantities
{
    public class Length : Quantity
    {
        public Length(double meters)
            : base(meters)
        {
        }

        public Length(double value, SIPrefix prefix)
            : base(value * Math.Pow(10, (int)prefix))
        {
        }

        /// <summary>The value in meters.</summary>
        public double GetValue() => Value;

        public static implicit operator Length(Rendario.Types.Length length) => length == null ? null : new Length(length.RawValue);

        public static Length operator +(Length a, Length b) => new Length(a.Value + b.Value);

        public static Length operator -(Length a, Length b) => new Length(a.Value - b.Value);

        public static Length operator *(Length a, double b) => new Length(a.Value * b);

        public Maps.Plugins.DataTypes.LengthValue ToPluginType() => new Maps.Plugins.DataTypes.LengthValue(Value);

        public Rendario.Applications.Perseus.Base.Types.Length ToBaseType() => Rendario.Applications.Perseus.Base.Types.Length.FromMeters(Value);

        public Rendario.Types.Length ToFeiType() => new Rendario.Types.Length(Value);

        public Rendario.Types.Length ToRendarioType() => new Rendario.Types.Length(Value);
    }
}
