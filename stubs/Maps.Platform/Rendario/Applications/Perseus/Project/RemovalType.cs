// Stand-in for the application core's ways of removing a plane of a z-stack.
namespace Rendario.Applications.Perseus.Project
{
    public enum RemovalType
    {
        Reset,
        Delete
    }
}
