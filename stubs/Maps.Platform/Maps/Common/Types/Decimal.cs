// Stand-in for the plug-in framework's number comparisons: equality of doubles and floats within a delta or to a number of decimals.
using System;

namespace Maps.Common.Types
{
    public static class Decimal
    {
        private const double DefaultDelta = 1e-9;

        public static bool DoubleEqualsWithDelta(this double a, double b, double? delta = null)
        {
            return Math.Abs(a - b) <= (delta ?? DefaultDelta);
        }

        /// <summary>A missing value equals nothing.</summary>
        public static bool DoubleEqualsWithDelta(double? a, double b, double? delta = null)
        {
            return a.HasValue && a.Value.DoubleEqualsWithDelta(b, delta);
        }

        public static bool FloatEqualsWithDelta(this float a, float b, float? delta = null)
        {
            return Math.Abs(a - b) <= (delta ?? (float)DefaultDelta);
        }

        /// <summary>True when a and b agree to the given number of decimals.</summary>
        public static bool DoubleEqualsWithPrecision(double a, double b, int decimals = 9)
        {
            return Math.Abs(a - b) < Math.Pow(10, -decimals);
        }

        public static bool FloatEqualsWithPrecision(float? a, float? b, int decimals)
        {
            return a.HasValue && b.HasValue && DoubleEqualsWithPrecision(a.Value, b.Value, decimals);
        }
    }
}
