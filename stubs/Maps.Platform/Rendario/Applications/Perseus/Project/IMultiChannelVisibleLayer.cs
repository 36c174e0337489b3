// Stand-in for the application core's visible layer made of channels (tile sets and images).
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Rendario.Applications.Perseus.Project
{
    public interface IMultiChannelVisibleLayer : IVisibleLayer
    {
        ObservableCollection<ChannelDefinition> ChannelDefinitions { get; }

        ObservableCollection<ChannelGroup> ChannelGroups { get; }

        bool HasAcquiredTiles { get; }

        event NotifyCollectionChangedEventHandler ChannelsChanged;

        event NotifyCollectionChangedEventHandler ChannelGroupsChanged;
    }
}
