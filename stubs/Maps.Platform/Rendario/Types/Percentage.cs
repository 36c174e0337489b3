// Stand-in for the application core's percentage.
namespace Rendario.Types
{
    [System.ComponentModel.TypeConverter(typeof(PercentageConverter))]
    public struct Percentage
    {
        public Percentage(double rawValue)
        {
            RawValue = rawValue;
        }

        /// <summary>The percentage, 50 for half.</summary>
        public double RawValue { get; }

        public static bool operator ==(Percentage a, Percentage b) => a.RawValue == b.RawValue;

        public static bool operator !=(Percentage a, Percentage b) => a.RawValue != b.RawValue;

        public static bool operator <(Percentage a, Percentage b) => a.RawValue < b.RawValue;

        public static bool operator >(Percentage a, Percentage b) => a.RawValue > b.RawValue;

        public override bool Equals(object obj) => obj is Percentage other && other.RawValue == RawValue;

        public override int GetHashCode() => RawValue.GetHashCode();

        public override string ToString() => RawValue.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }
}
