// Stand-in for the application core's mark of a view model that knows the views showing it.
namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IViewAware
    {
    }
}
