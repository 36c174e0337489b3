/*
 * Presents one channel group as a line in the layer control, and passes reads and writes of
 * visibility and expansion straight to the underlying group. It listens to the group's
 * PropertyChanged and re-raises IsVisible and DisplayName under the same names. It also listens to
 * the parent layer's ChannelCollectionChanged and rebuilds its own Channels list from those of the
 * parent's channels that carry this group's Guid. Both subscriptions are made in the constructor
 * and removed in OnDispose.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Rendario.Applications.Perseus.Project;

using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services;
using System.Collections.ObjectModel;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public class ChannelGroupDefinitionLineViewModel : ViewModelBase
    {
        private readonly ChannelGroup channelGroup;
        private readonly IDialogService dialogService;
        private readonly ILayersManagerService layersManagerService;
        private ReadOnlyCollection<ChannelDefinitionLineViewModel> channels;

        public ChannelGroupDefinitionLineViewModel(ChannelGroup channelGroup, MultiChannelVisibleLayerViewModel parent, IDialogService dialogService)
        {

            this.channelGroup = channelGroup;
            this.dialogService = dialogService;
            this.layersManagerService = Maps.Common.Services.MapsServices.GetService<ILayersManagerService>();

            this.Parent = parent;
            this.Parent.ChannelCollectionChanged += Parent_ChannelCollectionChanged;

            this.channelGroup.PropertyChanged += ChannelGroup_PropertyChanged;
        }

        #region Base class overrides
        
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing from both publishers drops the references they hold to this object
                // through their handlers, so a disposed line no longer reacts to group or channel
                // changes.
                this.Parent.ChannelCollectionChanged -= Parent_ChannelCollectionChanged;
                this.channelGroup.PropertyChanged -= ChannelGroup_PropertyChanged;
            }

            base.OnDispose(disposing);
        }

        #endregion

        private void ChannelGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("IsVisible"))
            {
                OnPropertyChanged("IsVisible");
            }
            else if (e.PropertyName.Equals("DisplayName"))
            {
                OnPropertyChanged("DisplayName");
            }
        }

        void Parent_ChannelCollectionChanged(object sender, EventArgs e)
        {
            // Each rebuild filters the parent's full channel list by GroupId and wraps a fresh
            // copy, so the Channels setter always sees a new reference and raises its change.
            // Until the parent first raises this event, Channels stays null, because the
            // constructor never fills it.
            Channels = new ReadOnlyCollection<ChannelDefinitionLineViewModel>(
                this.Parent.Channels.Where(c => c.GroupId == channelGroup.Guid).ToList());
        }

        public MultiChannelVisibleLayerViewModel Parent { get; private set; }

        public string DisplayName => channelGroup.DisplayName;

        public Guid Id => channelGroup.Guid;

        public bool IsVisible
        {
            get { return channelGroup.IsVisible; }

            set { channelGroup.IsVisible = value; }
        }

        public bool IsExpanded
        {
            get { return channelGroup.IsExpanded; }
            set { channelGroup.IsExpanded = value; }
        }

        public ReadOnlyCollection<ChannelDefinitionLineViewModel> Channels 
        { 
            get { return channels; }
            private set 
            { 
                if (channels != value)
                {
                    channels = value;
                    OnPropertyChanged("Channels");
                }
            }
        }
    }
}
