// Stand-in for the application core's mark of an exception thrown for a project of an unsupported version.
namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IUnsupportedProjectException
    {
    }
}
