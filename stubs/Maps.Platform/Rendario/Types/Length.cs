// Stand-in for the application core's length, kept in meters.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Rendario.Types
{
    public class Length : UnitBase<LinearUnit, Length>
    {
        public static readonly Length Empty = new Length(0);

        public static readonly Length Zero = new Length(0);

        public Length(double meters)
            : base(meters)
        {
        }

        public Length(double value, LinearUnit unit)
            : base(value / Factor(unit))
        {
        }

        public double Meters => RawValue;

        public static Length FromMeters(double meters) => new Length(meters);

        public static Length FromMicrometers(double micrometers) => new Length(micrometers, LinearUnit.Micrometers);

        public override double GetValue(LinearUnit unit) => RawValue * Factor(unit);

        /// <summary>
        /// Reads a text such as "12.5 um" or "3mm"; false if it is not a length with a unit: a number alone gives its
        /// value and no unit (null), any other text NaN.
        /// </summary>
        public static bool ParseForValueAndUnit(string text, out double value, out LinearUnit unit)
        {
            value = double.NaN;
            Match match = Regex.Match(text ?? string.Empty, @"^\s*([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)\s*([a-zA-Zµ]*)\s*$");
            unit = match.Success ? UnitOf(match.Groups[2].Value) : null;
            if (!match.Success || (unit == null && match.Groups[2].Value.Length > 0))
            {
                return false;
            }
            value = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            return unit != null;
        }

        private static LinearUnit UnitOf(string symbol)
        {
            switch (symbol)
            {
                case "m": return LinearUnit.Meters;
                case "mm": return LinearUnit.Millimeters;
                case "um":
                case "µm": return LinearUnit.Micrometers;
                case "nm": return LinearUnit.Nanometers;
                default: return null;
            }
        }

        private static double Factor(LinearUnit unit)
        {
            return unit.PerMeter;
        }

        public static Length operator +(Length a, Length b) => new Length(a.RawValue + b.RawValue);

        public static Length operator -(Length a, Length b) => new Length(a.RawValue - b.RawValue);

        public static Length operator -(Length a) => new Length(-a.RawValue);

        public static Length operator *(Length a, double b) => new Length(a.RawValue * b);

        public static Length operator *(double a, Length b) => new Length(a * b.RawValue);

        public static Length operator /(Length a, double b) => new Length(a.RawValue / b);

        public static double operator /(Length a, Length b) => a.RawValue / b.RawValue;

        public static bool operator <(Length a, double meters) => a.RawValue < meters;

        public static bool operator >(Length a, double meters) => a.RawValue > meters;

        public Rendario.Applications.Perseus.Base.Types.Length ToBaseType() => Rendario.Applications.Perseus.Base.Types.Length.FromMeters(RawValue);

        public Maps.Plugins.DataTypes.LengthValue ToPluginType() => new Maps.Plugins.DataTypes.LengthValue(RawValue);

        public Rendario.Common.Quantities.Length ToQuantity() => new Rendario.Common.Quantities.Length(RawValue);

        public override string ToString() => RawValue.ToString(CultureInfo.InvariantCulture) + " m";

        /// <summary>The length in the unit that suits its size (nm, µm, mm or m), the number in the given format.</summary>
        public string ToString(string format)
        {
            double meters = System.Math.Abs(RawValue);
            if (meters != 0 && meters < 1e-6)
            {
                return (RawValue * 1e9).ToString(format) + " nm";
            }
            if (meters != 0 && meters < 1e-3)
            {
                return (RawValue * 1e6).ToString(format) + " µm";
            }
            return meters < 1 ? (RawValue * 1e3).ToString(format) + " mm" : RawValue.ToString(format) + " m";
        }

        public static explicit operator Length(Rendario.Common.Quantities.Length length) => new Length(length.Value);
    }
}
