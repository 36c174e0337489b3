// Stand-in for the application core's manager of holder definition files.
namespace Rendario.Applications.Perseus.HolderManager
{
    public interface IHolderDefinitonManager
    {
    }
}
