/*
 * Keeps bindable view models of a multi-channel layer's channels and channel groups in step with
 * that layer. The constructor fills the lists once, then subscribes to the layer's channel, group
 * and property events. Each of those events queues a full rebuild on the application dispatcher.
 * The rebuild clears and recreates every line view model under a lock on the channel list, then
 * raises ChannelCollectionChanged. LayersAndChannels joins the sublayers, ungrouped channels and
 * groups into one source for a single tree.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Services;
using System.Windows.Data;
using System.Windows;
using System.Collections.Generic;


namespace Maps.UI.ViewModels.LayerControlViewModels
{
	public abstract class MultiChannelVisibleLayerViewModel : VisibleLayerViewModel
	{
		#region Private Fields

		private readonly IMultiChannelVisibleLayer multiChannelLayer;

		/// <summary>
		/// Holds one line view model per channel definition and doubles as the lock object;
		/// Channels exposes it read-only, and the wrapper reflects each rebuild.
		/// </summary>
		private readonly List<ChannelDefinitionLineViewModel> channels;
		/// <summary>
		/// Only channels whose GroupId is Guid.Empty, and only once tiles are acquired; grouped
		/// channels are reached through channelGroups instead.
		/// </summary>
		private readonly ObservableCollection<ChannelDefinitionLineViewModel> rootChannels;
		private readonly ObservableCollection<ChannelGroupDefinitionLineViewModel> channelGroups;

		#endregion Private Fields

		#region Properties

		public ReadOnlyCollection<ChannelDefinitionLineViewModel> Channels { get; }

		/// <summary>
		/// Items appear in the order the containers are added in the constructor: sublayers, then
		/// root channels, then groups.
		/// </summary>
		public CompositeCollection LayersAndChannels { get; private set; } = new CompositeCollection();

		#endregion Properties

		#region Constructors

		protected MultiChannelVisibleLayerViewModel(LayerControlViewModel layerControlViewModel,
			IMultiChannelVisibleLayer layer)
			: base(layerControlViewModel, layer)
		{
			multiChannelLayer = layer;

			channels = new List<ChannelDefinitionLineViewModel>();
			Channels = new ReadOnlyCollection<ChannelDefinitionLineViewModel>(channels);

			rootChannels = new ObservableCollection<ChannelDefinitionLineViewModel>();
			channelGroups = new ObservableCollection<ChannelGroupDefinitionLineViewModel>();

			// Runs synchronously on the constructing thread before any handler is attached, so the
			// lists are filled before the first event can queue a rebuild.
			SynchronizeChannelList();

			multiChannelLayer.PropertyChanged += MultiChannelLayer_PropertyChanged;
			multiChannelLayer.ChannelsChanged += MultiChannelLayer_ChannelsChanged;

			multiChannelLayer.ChannelGroupsChanged += MultiChannelLayer_ChannelGroupsChanged;

			LayersAndChannels.Add(new CollectionContainer { Collection = Layers });
			LayersAndChannels.Add(new CollectionContainer { Collection = rootChannels });
			LayersAndChannels.Add(new CollectionContainer { Collection = channelGroups });
		}

		#endregion Constructors

		#region Public events

		public event EventHandler ChannelCollectionChanged;

		#endregion

		#region Protected methods

		/// <summary>
		/// Unhooks the three layer events so the layer stops calling back into this view model and
		/// queuing rebuilds after disposal.
		/// </summary>
		protected override void OnDispose(bool disposing)
		{
			if (disposing && multiChannelLayer != null)
			{
				multiChannelLayer.PropertyChanged -= MultiChannelLayer_PropertyChanged;

				multiChannelLayer.ChannelsChanged -= MultiChannelLayer_ChannelsChanged;
				multiChannelLayer.ChannelGroupsChanged -= MultiChannelLayer_ChannelGroupsChanged;
			}
			base.OnDispose(disposing);
		}

		#endregion Protected methods

		#region Private methods

		private void MultiChannelLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IMultiChannelVisibleLayer.HasAcquiredTiles))
			{
				// A change of HasAcquiredTiles matters because the rebuild only fills the root and
				// group lists once tiles are acquired.
				Application.Current.Dispatcher.BeginInvoke(new Action(() => { SynchronizeChannelList(); }));
			}
		}

		private void MultiChannelLayer_ChannelGroupsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// BeginInvoke posts without waiting, so the ObservableCollections are changed on the
			// dispatcher thread; several events in a row each queue their own full rebuild.
			Application.Current.Dispatcher.BeginInvoke(new Action(() => { SynchronizeChannelList(); }));
		}

		private void MultiChannelLayer_ChannelsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			Application.Current.Dispatcher.BeginInvoke(new Action(() => { SynchronizeChannelList(); }));
		}

		private void SynchronizeChannelList()
		{
			try
			{
				lock (channels)
				{
					channels.Clear();
					// A layer with a single channel and no groups gets no channel lines. For
					// example, 1 channel and 0 groups gives none, while 1 channel and 1 group
					// gives one.
					if (multiChannelLayer.ChannelDefinitions.Count > 1 || multiChannelLayer.ChannelGroups.Count > 0)
					{
						// Walks backwards, so the last definition becomes the first line.
						for (int i = multiChannelLayer.ChannelDefinitions.Count - 1; i >= 0; i--)
						{
							channels.Add(new ChannelDefinitionLineViewModel(multiChannelLayer.ChannelDefinitions[i], this, LayerControlViewModel.EventAggregator, DialogService));
						}
					}

					rootChannels.Clear();
					channelGroups.Clear();

					// A layer that is not a TileLayer counts as having its tiles.
					bool tilesAcquired = true;
					if (Layer is TileLayer tileLayer)
					{
						tilesAcquired = tileLayer.HasAcquiredTiles;
					}

					// Without acquired tiles, channels is still filled, so GetChannel works, but
					// the root and group lists stay empty.
					if (tilesAcquired)
					{
						foreach (ChannelDefinitionLineViewModel channel in channels)
						{
							if (channel.GroupId == Guid.Empty)
							{
								rootChannels.Add(channel);
							}
						}

						if (multiChannelLayer.ChannelGroups.Count > 0)
						{
							for (int i = multiChannelLayer.ChannelGroups.Count - 1; i >= 0; i--)
							{
								channelGroups.Add(new ChannelGroupDefinitionLineViewModel(multiChannelLayer.ChannelGroups[i], this, DialogService));
							}
						}
					}
				}

				// Raised after the lock is released, and only when the rebuild did not throw.
				ChannelCollectionChanged?.Invoke(this, EventArgs.Empty);
			}

			//Happens during shut down - ignore.
			catch (InvalidOperationException)
			{ }
			catch (Exception ex)
			{
				Log.Error("Error in SynchronizeChannelList", ex, "d:\\snaps\\workspace\\Maps_Build-Maps_3.32.1master\\maps\\Maps.UI\\ViewModels\\LayerControlViewModels\\MultiChannelVisibleLayerViewModel.cs");
			}
		}

		/// <summary>
		/// Returns null when no line has the id, and SingleOrDefault throws if two lines share it.
		/// The lock keeps it from reading the list during a rebuild on another thread.
		/// </summary>
		public ChannelDefinitionLineViewModel GetChannel(Guid? channelGuid)
		{
			lock (channels)
			{
				return channels.SingleOrDefault(c => c.Id == channelGuid);
			}
		}
		#endregion Private methods
	}
}
