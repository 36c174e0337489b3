/*
 * Wraps a ChannelGroup for binding: visibility, name and expansion read and write the group
 * directly, and each group change notification is re-raised here under the same property name.
 * Metadata is read from the group once at construction and kept here with an availability flag,
 * while Channels is a list assigned from outside.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Rendario.Applications.Perseus.Project;

namespace Maps.UI.ViewModels
{
	public class ChannelGroupViewModel : ViewModelBase
	{
		private readonly MultiChannelCorrelationViewModel parent;
		private readonly ChannelGroup channelGroup;
		private bool isMetaDataAvailable;
		private IDictionary<string, string> metaData;
		private ReadOnlyCollection<ChannelCorrelationViewModel> channels;

		public ChannelGroupViewModel(MultiChannelCorrelationViewModel parent, ChannelGroup channelGroup)
		{
			this.parent = parent;
			this.channelGroup = channelGroup;
			channelGroup.PropertyChanged += ChannelGroup_PropertyChanged;
			Metadata = channelGroup.MetaData;
		}

		private void ChannelGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPropertyChanged(e.PropertyName);
		}

		#region Public Properties

		public Guid Guid => channelGroup.Guid;

		/// <summary>
		/// Setting writes through to the group; the group's own notification, relayed by
		/// ChannelGroup_PropertyChanged, updates bindings.
		/// </summary>
		public bool IsVisible
		{
			get => channelGroup.IsVisible;
            set => channelGroup.IsVisible = value;
		}

		public string DisplayName
		{
			get => channelGroup.DisplayName;
            set => channelGroup.DisplayName = value;
		}

		public bool IsExpanded
		{
			get => channelGroup.IsExpanded;
            set => channelGroup.IsExpanded = value;
		}

		public bool IsMetaDataAvailable
		{
			get => isMetaDataAvailable;
            set
			{
				if (isMetaDataAvailable != value)
				{
					isMetaDataAvailable = value;
					OnPropertyChanged("IsMetaDataAvailable");
				}
			}
		}

		/// <summary>
		/// Null keeps the old dictionary but marks metadata unavailable; an empty dictionary is
		/// stored and also counts as unavailable.
		/// </summary>
		public IDictionary<string, string> Metadata
		{
			get => metaData;
			set
			{
				if (value != null)
				{
					metaData = value;
					OnPropertyChanged("Metadata");
					IsMetaDataAvailable = metaData.Count > 0;
				}
				else
				{
					IsMetaDataAvailable = false;
				}
			}
		}

		public ReadOnlyCollection<ChannelCorrelationViewModel> Channels
		{
			get => channels;
            set
			{
				if (channels != value)
				{
					channels = value;
					OnPropertyChanged("Channels");
				}
			}
		}
		#endregion
	}
}
