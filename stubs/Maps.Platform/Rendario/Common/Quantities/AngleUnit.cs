// Stand-in for the application core's angle units of quantities.
namespace Rendario.Common.Quantities
{
    public enum AngleUnit
    {
        Radians,
        Degrees,
        DegreeAngle
    }
}
