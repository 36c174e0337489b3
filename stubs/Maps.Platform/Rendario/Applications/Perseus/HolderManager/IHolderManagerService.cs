// Stand-in for the application core's service giving the holder manager.
namespace Rendario.Applications.Perseus.HolderManager
{
    public interface IHolderManagerService
    {
        IHolderManager GetHolderManager();
    }
}
