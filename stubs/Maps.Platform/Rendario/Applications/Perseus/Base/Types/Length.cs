// Stand-in for the application core's base length value, kept in meters.
using System.Globalization;

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Length
    {
        public enum LengthUnit
        {
            Meters,
            Millimeters,
            Micrometers,
            Nanometers
        }

        public static readonly Length Empty = default(Length);

        public Length(double value, LengthUnit unit)
        {
            Meters = value / Factor(unit);
        }

        public double Meters { get; }

        public double Micrometers => Meters * 1e6;

        public static Length FromMeters(double meters) => new Length(meters, LengthUnit.Meters);

        public static Length FromMicrometers(double micrometers) => new Length(micrometers, LengthUnit.Micrometers);

        public double GetValue(LengthUnit unit) => Meters * Factor(unit);

        private static double Factor(LengthUnit unit)
        {
            switch (unit)
            {
                case LengthUnit.Millimeters: return 1e3;
                case LengthUnit.Micrometers: return 1e6;
                case LengthUnit.Nanometers: return 1e9;
                default: return 1;
            }
        }

        public static Length operator +(Length a, Length b) => FromMeters(a.Meters + b.Meters);

        public static Length operator -(Length a, Length b) => FromMeters(a.Meters - b.Meters);

        public static Length operator -(Length a) => FromMeters(-a.Meters);

        public static Length operator *(Length a, double b) => FromMeters(a.Meters * b);

        public static Length operator /(Length a, double b) => FromMeters(a.Meters / b);

        public static double operator /(Length a, Length b) => a.Meters / b.Meters;

        public static bool operator ==(Length a, Length b) => a.Meters == b.Meters;

        public static bool operator !=(Length a, Length b) => a.Meters != b.Meters;

        public static bool operator <(Length a, Length b) => a.Meters < b.Meters;

        public static bool operator >(Length a, Length b) => a.Meters > b.Meters;

        public static bool operator <=(Length a, Length b) => a.Meters <= b.Meters;

        public static bool operator >=(Length a, Length b) => a.Meters >= b.Meters;

        public override bool Equals(object obj) => obj is Length other && other.Meters == Meters;

        public override int GetHashCode() => Meters.GetHashCode();

        public Rendario.Types.Length ToRendarioType() => new Rendario.Types.Length(Meters);

        public Rendario.Types.Length ToFeiType() => new Rendario.Types.Length(Meters);

        public Maps.Plugins.DataTypes.LengthValue ToPluginType() => new Maps.Plugins.DataTypes.LengthValue(Meters);

        public Rendario.Common.Quantities.Length ToQuantity() => new Rendario.Common.Quantities.Length(Meters);

        public override string ToString() => Meters.ToString(CultureInfo.InvariantCulture) + " m";
    }
}
