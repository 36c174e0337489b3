// Stand-in for the application core's length units.
namespace Rendario.Types
{
    public enum LinearUnit
    {
        Meters,
        Millimeters,
        Micrometers,
        Nanometers
    }
}
