// Stand-in for the application core's angle units.
namespace Rendario.Types
{
    public enum AngleUnit
    {
        Radians,
        Degrees
    }
}
