// Stand-in for the plug-in framework's length value, in meters; it converts to the core's length.
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.DataTypes
{
    public struct LengthValue
    {
        public LengthValue(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public static implicit operator Length(LengthValue value) => Length.FromMeters(value.Meters);
    }
}
