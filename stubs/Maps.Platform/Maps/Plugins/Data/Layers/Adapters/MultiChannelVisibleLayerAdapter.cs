// Stand-in for the plug-in framework's adapter of a layer made of channels (tile sets and images): its channels
// and groups are the layer's own.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class MultiChannelVisibleLayerAdapter : VisibleLayerAdapter, IMultiChannelVisibleLayer
    {
        public MultiChannelVisibleLayerAdapter(IMultiChannelVisibleLayer layer)
            : base(layer)
        {
            MultiChannelLayer = layer;
        }

        public IMultiChannelVisibleLayer MultiChannelLayer { get; }

        public ObservableCollection<ChannelDefinition> ChannelDefinitions => MultiChannelLayer.ChannelDefinitions;

        public ObservableCollection<ChannelGroup> ChannelGroups => MultiChannelLayer.ChannelGroups;

        public bool HasAcquiredTiles => MultiChannelLayer.HasAcquiredTiles;

        public event NotifyCollectionChangedEventHandler ChannelsChanged
        {
            add => MultiChannelLayer.ChannelsChanged += value;
            remove => MultiChannelLayer.ChannelsChanged -= value;
        }

        public event NotifyCollectionChangedEventHandler ChannelGroupsChanged
        {
            add => MultiChannelLayer.ChannelGroupsChanged += value;
            remove => MultiChannelLayer.ChannelGroupsChanged -= value;
        }
    }
}
