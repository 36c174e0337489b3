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

        public Length ToBaseType() => Length.FromMeters(Meters);

        public Rendario.Types.Length ToFeiType() => new Rendario.Types.Length(Meters);

        public Rendario.Types.Length ToRendarioType() => new Rendario.Types.Length(Meters);

        public Rendario.Common.Quantities.Length ToQuantity() => new Rendario.Common.Quantities.Length(Meters);
    }
}
