// Stand-in for the plug-in framework's job time estimation switches.
namespace Maps.Plugins.Interfaces.Services
{
    public class JobControlTimeEstimationContainerService : IJobControlTimeEstimationContainerService
    {
        public bool IsElapsedTimeEnabled { get; set; } = true;
    }
}
