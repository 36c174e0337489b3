// Stand-in for the application core's direction in which to look for the next plane of a z-stack.
namespace Rendario.Applications.Perseus.Project
{
    public enum SearchWay
    {
        Forward,
        Backward
    }
}
