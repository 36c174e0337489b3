// Stand-in for the application core's length units: each unit is one object (a unit that is not given is null).
namespace Rendario.Types
{
    public sealed class LinearUnit
    {
        public static readonly LinearUnit Meters = new LinearUnit(1);

        public static readonly LinearUnit Millimeters = new LinearUnit(1e3);

        public static readonly LinearUnit Micrometers = new LinearUnit(1e6);

        public static readonly LinearUnit Nanometers = new LinearUnit(1e9);

        private LinearUnit(double perMeter)
        {
            PerMeter = perMeter;
        }

        /// <summary>How many of the unit make a meter.</summary>
        internal double PerMeter { get; }
    }
}
