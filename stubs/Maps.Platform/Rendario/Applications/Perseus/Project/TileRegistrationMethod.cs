// Stand-in for the application core's ways a tile registration was found.
namespace Rendario.Applications.Perseus.Project
{
    public enum TileRegistrationMethod
    {
        Automatic,
        Manual
    }
}
