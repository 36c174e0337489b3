// Stand-in for the plug-in framework's job time estimation switches.
namespace Maps.Plugins.Interfaces.Services
{
    public interface IJobControlTimeEstimationContainerService
    {
        bool IsElapsedTimeEnabled { get; }
    }
}
