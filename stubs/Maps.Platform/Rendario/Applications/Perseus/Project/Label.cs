// Stand-in for the application core's text label of a project (named by the viewer, not used by it).
namespace Rendario.Applications.Perseus.Project
{
    public class Label
    {
    }
}
