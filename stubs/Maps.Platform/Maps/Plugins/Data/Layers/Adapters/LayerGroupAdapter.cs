// Stand-in for the plug-in framework's layer group adapter: shows a core layer group and its layers to plug-ins.
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class LayerGroupAdapter : LayerAdapter, ILayerGroup
    {
        public LayerGroupAdapter(ILayerGroup group)
            : base(group)
        {
            Group = group;
        }

        public ILayerGroup Group { get; }

        public ObservableCollection<ILayer> Layers => Group.Layers;
    }
}
