// Stand-in for the application core's licence option.
namespace Rendario.Applications.Perseus.Project
{
    public interface ILicense
    {
        bool IsActivated { get; }
    }
}
