// Stand-in for the plug-in framework's feature flags: the flags it is given are set, no other.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class FeatureFlagsService : IFeatureFlagsService
    {
        private readonly HashSet<FeatureFlag> flags;

        public FeatureFlagsService(IEnumerable<FeatureFlag> flags)
        {
            this.flags = new HashSet<FeatureFlag>(flags);
        }

        public bool IsFeatureSet(FeatureFlag flag) => flags.Contains(flag);
    }
}
