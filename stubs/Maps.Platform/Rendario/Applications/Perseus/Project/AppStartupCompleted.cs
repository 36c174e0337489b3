// Stand-in for the application core's message published once the application has started.
namespace Rendario.Applications.Perseus.Project
{
    public class AppStartupCompleted
    {
    }
}
