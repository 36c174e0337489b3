// Stand-in for the plug-in framework's merging of layers.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayerMergingService
    {
        bool CanMergeLayers(IList<ILayer> layers, out string reason);

        void MergeLayers(IList<ILayer> layers);
    }
}
