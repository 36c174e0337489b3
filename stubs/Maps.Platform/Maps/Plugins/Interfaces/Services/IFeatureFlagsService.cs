// Stand-in for the plug-in framework's feature flags.
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IFeatureFlagsService
    {
        bool IsFeatureSet(FeatureFlag flag);
    }
}
