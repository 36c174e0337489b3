// Stand-in for the application core's well-known locations of the stage.
namespace Rendario.Applications.Perseus.Project
{
    public static class Locations
    {
    }
}
