// Stand-in for the application core's base of layers made of channels: keeps the channels and groups and passes on their changes.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Each collection change raises the matching event and then a property change. CopyChannelsTo
    /// first copies the base layer, then rebuilds every group with its metadata and copies each
    /// channel into the target.
    /// </summary>
    public abstract class MultiChannelVisibleLayer : VisibleLayerBase, IMultiChannelVisibleLayer
    {
        protected MultiChannelVisibleLayer()
        {
            ChannelDefinitions.CollectionChanged += (sender, e) =>
            {
                ChannelsChanged?.Invoke(this, e);
                OnPropertyChanged(nameof(ChannelDefinitions));
            };
            ChannelGroups.CollectionChanged += (sender, e) =>
            {
                ChannelGroupsChanged?.Invoke(this, e);
                OnPropertyChanged(nameof(ChannelGroups));
            };
        }

        public event NotifyCollectionChangedEventHandler ChannelsChanged;

        public event NotifyCollectionChangedEventHandler ChannelGroupsChanged;

        public ObservableCollection<ChannelDefinition> ChannelDefinitions { get; } = new ObservableCollection<ChannelDefinition>();

        public ObservableCollection<ChannelGroup> ChannelGroups { get; } = new ObservableCollection<ChannelGroup>();

        /// <summary>Whether there is image data to show; images always have it.</summary>
        public virtual bool HasAcquiredTiles => true;

        protected void CopyChannelsTo(MultiChannelVisibleLayer copy)
        {
            CopyTo(copy);
            foreach (ChannelGroup group in ChannelGroups)
            {
                var groupCopy = new ChannelGroup { Guid = group.Guid, DisplayName = group.DisplayName, IsVisible = group.IsVisible, IsExpanded = group.IsExpanded };
                foreach (var pair in group.MetaData)
                {
                    groupCopy.MetaData[pair.Key] = pair.Value;
                }
                copy.ChannelGroups.Add(groupCopy);
            }
            foreach (ChannelDefinition channel in ChannelDefinitions)
            {
                copy.ChannelDefinitions.Add(channel.Copy());
            }
        }
    }
}
