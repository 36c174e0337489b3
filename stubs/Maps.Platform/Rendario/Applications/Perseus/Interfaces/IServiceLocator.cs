// Stand-in for the application core's service locator interface.
namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IServiceLocator
    {
        T GetService<T>() where T : class;
    }
}
