/*
 * Presents one channel of a multi-channel correlation view as an editable histogram slider, with
 * color, opacity, gamma, visibility and up to two color maps. The constructor copies the channel
 * definition's values into local properties. It subscribes to the definition, its color-map list,
 * each color map and the parent, so edits made elsewhere flow back in. Most edits made here stay
 * local until ApplyChanges writes them into the definition and commits them. Histogram data comes
 * from an assignable calculator, and OnDispose detaches the subscriptions added along the way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Rendario.Applications.Perseus.Project;
using Maps.Common.ImageAnalysis;
using Maps.Common.Types;
using Maps.LoggingService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Decimal = Maps.Common.Types.Decimal;

namespace Maps.UI.ViewModels
{
	public class ChannelCorrelationViewModel : HistogramSliderViewModel
	{
		public DeleteChannelDefinitionViewModel DeleteChannelDefinitionViewModel { get; }
		#region Private Members

		/// <summary>
		/// Upper bound on color maps per channel; AddColorMap stops adding and
		/// UpdateAddColorMapEnabled disables the button once the definition holds this many.
		/// </summary>
		private const int MaxColorMaps = 2;

		// The parent model
		private readonly MultiChannelCorrelationViewModel parent;

		// other pieces
		private readonly ChannelGroupViewModel channelGroup;
		private readonly ChannelDefinition channelDefinition;
		private readonly IDialogService dialogService;

		// the rest
		private double opacity;
		private bool channelIsVisible;
		private bool channelIsAdditive;
		private System.Windows.Visibility channelIsAdditiveVisibility;
		/// <summary>
		/// Set when a color map is added, removed or edited; it makes ApplyChanges commit the
		/// definition even when none of the definition's own properties changed, and is cleared
		/// after that commit.
		/// </summary>
		private bool colorMapsChanged;
		private TileSetHistogramCalculator histogramCalculator;
		private readonly ObservableCollection<ColorMapViewModel> colorMaps = new ObservableCollection<ColorMapViewModel>();
		private IReadOnlyDictionary<string, string> metaData;
		private bool saturationWarningEnabled;
		private bool channelTitleLocked;
		private bool isMetaDataAvailable;
		private bool isSelected;
		private bool channelIsSelectable = true;
		private double defaultGamma;
		private double gamma;
		private bool addColorMapEnabled;
		private bool isExpanded;
		#endregion

		#region Construction

		public ChannelCorrelationViewModel(MultiChannelCorrelationViewModel parent, ChannelDefinition channelDefinition, int channelIndex, IDialogService dialogService)
		{
			this.parent = parent;

			ChannelIndex = channelIndex;

			this.channelDefinition = channelDefinition;

			// A channel group object allows us to set IsVisible for a group of channels,
			// and show or hide them all in one click...
			channelGroup = parent.ChannelGroups.FirstOrDefault(cg => cg.Guid == channelDefinition?.GroupGuid);

			this.dialogService = dialogService;

			Setup(channelDefinition);

			DefaultGamma = 1.0;
			CloseButtonIsVisible = false;
			TitleVisible = false;

			IsInvertedIsVisible = true;

			SelectChannelColorCommand = new MapsCommand(
				param => SelectChannelColor(), "SelectChannelColorCommand", false);

			AddColorMapCommand = new MapsCommand(
				param => AddColorMap(), "AddColorMapCommand", false);

			if (channelDefinition != null)
			{
				bool mapIsCount = false;
				bool mapIsQuant = false;

				// The channel's own "ChannelGroup/MapType" entry wins, and the group's "MapType"
				// entry is read only when the channel lacks one. Any value other than Quant or
				// Count leaves both flags false, so the channel is treated as an ordinary
				// intensity channel.
				if (channelDefinition.Metadata.TryGetValue("ChannelGroup/MapType", out string mapType) || (channelGroup?.Metadata.TryGetValue("MapType", out mapType) ?? false))
				{
					if (mapType == "Quant")
					{
						mapIsQuant = true;
					}
					else if (mapType == "Count")
					{
						mapIsCount = true;
					}
				}

				Metadata = channelDefinition.Metadata;
				ChannelTitle = channelDefinition.DisplayName;

				Opacity = channelDefinition.Opacity;
				ChannelIsSelectable = channelDefinition.IsSelectable;
				ChannelIsVisible = channelDefinition.IsVisible;
				ChannelIsAdditive = channelDefinition.IsAdditive;
				ChannelTitleLocked = channelDefinition.DisplayNameLocked;

				// Quant and Count maps hide the additive toggle, the saturation warning and the
				// add-color-map button; for example a group MapType of Count gives Collapsed here
				// and false for both visibility flags below.
				ChannelIsAdditiveVisibility = (mapIsQuant || mapIsCount) ? Visibility.Collapsed : Visibility.Visible;

				Gamma = channelDefinition.Gamma;

				SaturationWarningVisible = !mapIsCount && !mapIsQuant;
				SaturationWarningEnabled = channelDefinition.SaturationWarningEnabled;

				AddColorMapVisible = !mapIsCount && !mapIsQuant;

				// These keep this view model in step with edits made to the definition elsewhere;
				// OnDispose removes them.
				channelDefinition.ColorMaps.CollectionChanged += channelDefinition_ColorMaps_CollectionChanged;

				channelDefinition.PropertyChanged += channelDefinition_PropertyChanged;
			}
			else
			{
				// Without a definition the channel is fully opaque, visible, unselectable and
				// non-additive, with the additive toggle hidden but still taking layout space and
				// the saturation warning off.
				Opacity = 1.0;
				ChannelIsVisible = true;
				ChannelIsSelectable = false;
				ChannelIsAdditive = false;
				ChannelIsAdditiveVisibility = Visibility.Hidden;
				Gamma = DefaultGamma;

				SaturationWarningEnabled = false;
				SaturationWarningVisible = false;
			}

			// Wraps the color maps already on the definition; later additions arrive through the
			// CollectionChanged handler subscribed above.
			InitializeColorMaps();
			this.DeleteChannelDefinitionViewModel = new DeleteChannelDefinitionViewModel(channelDefinition, this.parent.CurrentLayer.Guid);
			
			parent.PropertyChanged += parent_PropertyChanged;
		}

		/// <summary>
		/// Re-raises every parent property name on this view model, so bindings to forwarded
		/// properties such as AutoCBVisible or IsColorMappingPossible refresh; a change in
		/// IsColorMappingPossible first recomputes AddColorMapEnabled.
		/// </summary>
		private void parent_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(MultiChannelCorrelationViewModel.IsColorMappingPossible))
			{
				UpdateAddColorMapEnabled();
			}

			OnPropertyChanged(e.PropertyName);
		}

		/// <summary>
		/// Copies the changed definition property into the matching local property. The local
		/// setters notify only on a real difference, so values echoed back by ApplyChanges raise
		/// nothing further. DisplayName needs no case because ChannelTitle reads the definition
		/// directly.
		/// </summary>
		private void channelDefinition_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (channelDefinition != null)
			{

				if (e.PropertyName == nameof(ChannelDefinition.IsVisible))
				{
					ChannelIsVisible = channelDefinition.IsVisible;
				}
				else if (e.PropertyName == nameof(ChannelDefinition.Opacity))
				{
					Opacity = channelDefinition.Opacity;
				}
				else if (e.PropertyName == nameof(ChannelDefinition.IsSelectable))
				{
					ChannelIsSelectable = channelDefinition.IsSelectable;
				}
				else if (e.PropertyName == nameof(ChannelDefinition.IsAdditive))
				{
					ChannelIsAdditive = channelDefinition.IsAdditive;
				}
				else if (e.PropertyName == nameof(ChannelDefinition.Gamma))
				{
					Gamma = channelDefinition.Gamma;
				}
				else if (e.PropertyName == nameof(ChannelDefinition.SaturationWarningEnabled))
				{
					SaturationWarningEnabled = channelDefinition.SaturationWarningEnabled;
				}
				else if (e.PropertyName == nameof(ChannelDefinition.DisplayNameLocked))
				{
					ChannelTitleLocked = channelDefinition.DisplayNameLocked;
				}
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Writes the local slider, color and display values into the definition. It calls the
		/// definition's ApplyChanges only if that write changed something or the color maps did, so
		/// an unchanged channel is not recommitted. It does nothing without a definition.
		/// </summary>
		public void ApplyChanges()
		{
			if (channelDefinition == null)
			{
				return;
			}

			// We subscribe a temporary handler so that we can see if THESE operations
			// ended up changing any properties on the ChannelDefinition
			var propertyChangedChecker = new PropertyChangedHolder();

			channelDefinition.PropertyChanged += propertyChangedChecker.PropertyChanged;

			// These will change properties on the channelDefinition...
			channelDefinition.UserMinPixelIntensity = System.Convert.ToUInt16(GrayMin);
			channelDefinition.UserMaxPixelIntensity = System.Convert.ToUInt16(GrayMax);
			channelDefinition.Opacity = Opacity;
			channelDefinition.IsVisible = ChannelIsVisible;
			channelDefinition.IsAdditive = ChannelIsAdditive;
			channelDefinition.IntensityColor = SliderMaxColor;
			channelDefinition.LookupTableName = LutName;
			channelDefinition.Gamma = Gamma;
			channelDefinition.InvertIntensity = IsInverted;
			channelDefinition.SaturationWarningEnabled = SaturationWarningEnabled;

			// Detached before the commit, so only the assignments above count toward
			// somethingChanged.
			channelDefinition.PropertyChanged -= propertyChangedChecker.PropertyChanged;

			// Changed color maps also need the channel definition to be applied.
			if (propertyChangedChecker.somethingChanged || colorMapsChanged)
			{
				channelDefinition.ApplyChanges();
				// Cleared only after a commit, so color-map edits stay pending until the next
				// ApplyChanges.
				colorMapsChanged = false;
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Subscribes to each existing color map and wraps it in a ColorMapViewModel, in the
		/// definition's order, then sets the add button's enabled state for the current count.
		/// </summary>
		private void InitializeColorMaps()
		{

			if (channelDefinition != null)
			{
				foreach (ColorMap item in channelDefinition.ColorMaps)
				{
					item.PropertyChanged += colorMap_PropertyChanged;

					var colorMapViewModel = new ColorMapViewModel(this, item, dialogService);

					colorMaps.Add(colorMapViewModel);
				}
			}

			UpdateAddColorMapEnabled();
		}

		/// <summary>
		/// Mirrors additions and removals on the definition's color-map list into colorMaps. It
		/// moves the per-map change subscription with each map and marks the color maps changed for
		/// ApplyChanges.
		/// </summary>
		private void channelDefinition_ColorMaps_CollectionChanged(
			object sender,
			NotifyCollectionChangedEventArgs args)
		{
			// This should never occur, but watch for it just in case...
			if (args.OldItems != null)
			{
				foreach (ColorMap item in args.OldItems)
				{
					item.PropertyChanged -= colorMap_PropertyChanged;

					var colorMapViewModel = FindViewModel(item);
					if (colorMapViewModel != null)
					{
						colorMaps.Remove(colorMapViewModel);
						colorMapsChanged = true;
					}
				}
			}

			if (args.NewItems != null)
			{
				foreach (ColorMap item in args.NewItems)
				{
					item.PropertyChanged += colorMap_PropertyChanged;

					var colorMapViewModel = new ColorMapViewModel(this, item, this.dialogService);


					// A new map gets a default color from the count before it is added, cycling
					// through four colors: with 0 maps it is red, with 1 green, with 2 blue, with
					// 3 yellow, and with 4 red again because 4 & 3 is 0.
					switch (colorMaps.Count & 0x3)
					{
						case 0x0:
							colorMapViewModel.Color = Colors.Red;
							break;

						case 0x1:
							colorMapViewModel.Color = Colors.Green;
							break;

						case 0x2:
							colorMapViewModel.Color = Colors.Blue;
							break;

						default:
							colorMapViewModel.Color = Colors.Yellow;
							break;
					}


					colorMaps.Add(colorMapViewModel);
					colorMapsChanged = true;
				}
			}

			// Recomputed after every change, so the add button turns off once MaxColorMaps is
			// reached and back on after a removal.
			UpdateAddColorMapEnabled();
		}

		/// <summary>
		/// With color maps present, the zoomed range reaches the highest segment end or the gray
		/// maximum, whichever is larger; for example segment maxima 1200 and 3000 with GrayMax 2500
		/// give 3000.
		/// </summary>
		protected override double GetZoomedMax()
		{
			// This is an important operation. Extend the zoomed max value to encompass those values covered by the segment...

			if (colorMaps.Count > 0)
			{
				return Math.Max(colorMaps.Select(s => s.SegmentMax).Max(), GrayMax);
			}

			return base.GetZoomedMax();
		}

		/// <summary>
		/// Mirror of GetZoomedMax: segment minima 400 and 900 with GrayMin 600 give 400.
		/// </summary>
		protected override double GetZoomedMin()
		{
			// This is an important operation. Extend the zoomed min value to encompass those values covered by the segment...

			if (colorMaps.Count > 0)
			{
				return Math.Min(colorMaps.Select(s => s.SegmentMin).Min(), GrayMin);
			}

			return base.GetZoomedMin();
		}

		/// <summary>
		/// Marks the color maps changed and raises an indexed name such as
		/// "ColorMap[1].SegmentMax", built from the map's position in the definition's list.
		/// </summary>
		private void colorMap_PropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			colorMapsChanged = true;

			int colorMapIndex = channelDefinition.ColorMaps.IndexOf((ColorMap)sender);

			OnPropertyChanged($"ColorMap[{colorMapIndex}].{args.PropertyName}");
		}

		/// <summary>
		/// Matches by the wrapped ColorMap's Equals, and returns null when no wrapper exists.
		/// </summary>
		private ColorMapViewModel FindViewModel(ColorMap colorMap)
		{
			return colorMaps.FirstOrDefault(
				viewModel => viewModel.ColorMap.Equals(colorMap));
		}

		#endregion

		#region Public Events

		public event EventHandler Selected;
		/// <summary>
		/// Expands this channel before raising Selected, so handlers already see it expanded.
		/// </summary>
		private void OnSelected()
		{
			IsExpanded = true;
			Selected?.Invoke(this, EventArgs.Empty);
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Does nothing; slider values reach the definition through ApplyChanges.
		/// </summary>
		protected override void Apply()
		{
		}

		#endregion

		#region Public Properties

		public override bool AutoCBVisible => parent.AutoCBVisible;

		public override bool AutoCBEnabled => parent.AutoCBEnabled;

		/// <summary>
		/// Stored on the parent rather than on this channel, so a set here changes what every
		/// reader of parent.AutoCBCorrection sees.
		/// </summary>
		public override bool AutoCBCorrection
		{
			get => parent.AutoCBCorrection;
            set
			{
				if (parent.AutoCBCorrection != value)
				{
					parent.AutoCBCorrection = value;
					OnPropertyChanged(nameof(AutoCBCorrection));
				}
			}
		}

		/// <summary>
		/// Replacing the calculator moves the HistogramChanged subscription to the new one and
		/// shows its current histogram at once; null clears the shown histogram.
		/// </summary>
		public TileSetHistogramCalculator HistogramCalculator
		{
			get => histogramCalculator;
			set
			{
				if (histogramCalculator != value)
				{
					if (histogramCalculator != null)
					{
						histogramCalculator.HistogramChanged -= histogramCalculator_HistogramChanged;
					}

					histogramCalculator = value;
					if (histogramCalculator != null)
					{
						Histogram histogram = histogramCalculator.Histogram.Clone();
						Synchronize(() =>
						{
							UpdateHistogram(histogram);
						});
						histogramCalculator.HistogramChanged += histogramCalculator_HistogramChanged;
					}
					else
					{
						UpdateHistogram(null);
					}
				}
			}
		}

		/// <summary>
		/// Runs on the thread that raises HistogramChanged. The histogram is read there and the
		/// display update is handed to Asynchronize. When auto correction is on for the current
		/// tile layer, a finished model block read also reloads the sliders from the definition's
		/// user min and max.
		/// </summary>
		private void histogramCalculator_HistogramChanged(object sender, HistogramChangeEventArgs e)
		{
			Histogram histogram = histogramCalculator.Histogram.Clone();

			Asynchronize(() =>
			{
				UpdateHistogram(histogram);

				var tileLayer = parent.CurrentLayer as TileLayer;
				if (tileLayer != null && tileLayer.AutoCBCorrection)
				{
					if (e.Reason == HistogramChangeReason.ModelBlockReadComplete && histogram != null)
					{
						GrayMin = channelDefinition.UserMinPixelIntensity;
						GrayMax = channelDefinition.UserMaxPixelIntensity;
					}
				}
			});
		}


		public int ChannelIndex { get; }

		public Guid ChannelGroupGuid => channelDefinition.GroupGuid;

		public ObservableCollection<ColorMapViewModel> ColorMaps => colorMaps;

		public bool IsColorCorrelationLicensed => parent.IsColorCorrelationLicensed;

		public bool IsColorMappingPossible => parent.IsColorMappingPossible;

		public bool AddColorMapVisible { get; private set; }

		public bool ExpanderIsEnabled => parent.ExpanderIsEnabled;

		public bool SaturationWarningVisible { get; private set; }

		public bool CanBeStitched => channelDefinition.CanBeStitched;

		/// <summary>
		/// A null value keeps the previous dictionary but marks metadata unavailable; an empty
		/// dictionary is stored and also counts as unavailable.
		/// </summary>
		public IReadOnlyDictionary<string, string> Metadata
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

		public bool SaturationWarningEnabled
		{
			get => saturationWarningEnabled;
            set
			{
				if (saturationWarningEnabled != value)
				{
					saturationWarningEnabled = value;
					OnPropertyChanged(nameof(SaturationWarningEnabled));
				}
			}
		}


		/// <summary>
		/// Unlike most properties here, this writes straight to the definition instead of waiting
		/// for ApplyChanges; null or empty titles are ignored.
		/// </summary>
		public string ChannelTitle
		{
			get => channelDefinition.DisplayName;
			set
			{
				if (!string.IsNullOrEmpty(value) && channelDefinition.DisplayName != value)
				{
					channelDefinition.DisplayName = value;
					OnPropertyChanged("ChannelTitle");
				}
			}
		}

		public bool ChannelTitleLocked
		{
			get => channelTitleLocked;
            set
			{
				channelTitleLocked = value;
				OnPropertyChanged("ChannelTitleLocked");
			}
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
		/// Selecting expands the channel and raises Selected before the IsSelected notification;
		/// deselecting only notifies.
		/// </summary>
		public bool IsSelected
		{
			get => isSelected;
            set
			{
				if (isSelected != value)
				{
					isSelected = value;

					if (isSelected)
					{
						OnSelected();
					}
					OnPropertyChanged("IsSelected");
				}
			}
		}

		/// <summary>
		/// Compared with DoubleEqualsWithDelta, so differences within its delta are neither stored
		/// nor notified; Gamma and DefaultGamma work the same way.
		/// </summary>
		public double Opacity
		{
			get => opacity;

			set
			{
				if (!Decimal.DoubleEqualsWithDelta(value, opacity))
				{
					opacity = value;
					OnPropertyChanged(nameof(Opacity));
				}
			}
		}

		public bool ChannelIsVisible
		{
			get => channelIsVisible;
            set
			{
				if (channelIsVisible != value)
				{
					channelIsVisible = value;
					OnPropertyChanged(nameof(ChannelIsVisible));
				}
			}
		}

		public bool ChannelIsSelectable
		{
			get => channelIsSelectable;
            set
			{
				if (channelIsSelectable != value)
				{
					channelIsSelectable = value;
					OnPropertyChanged(nameof(ChannelIsSelectable));
				}
			}
		}

		public Visibility ChannelIsAdditiveVisibility
		{
			get => channelIsAdditiveVisibility;
            set
			{
				if (channelIsAdditiveVisibility != value)
				{
					channelIsAdditiveVisibility = value;
					OnPropertyChanged(nameof(ChannelIsAdditiveVisibility));
				}
			}
		}

		public bool ChannelIsAdditive
		{
			get => channelIsAdditive;
            set
			{
				if (channelIsAdditive != value)
				{
					channelIsAdditive = value;
					OnPropertyChanged(nameof(ChannelIsAdditive));
				}
			}
		}

		public double DefaultGamma
		{
			get => defaultGamma;
			private set
			{
				if (!Decimal.DoubleEqualsWithDelta(value, defaultGamma))
				{
					defaultGamma = value;
					OnPropertyChanged(nameof(DefaultGamma));
				}
			}
		}

		public double Gamma
		{
			get => gamma;
            set
			{
				if (!Decimal.DoubleEqualsWithDelta(value, gamma))
				{
					gamma = value;
					OnPropertyChanged(nameof(Gamma));
				}
			}
		}
		#endregion

		#region Commands

		public ICommand SelectChannelColorCommand { get; }

		/// <summary>
		/// On OK, the picked color replaces SliderMaxColor and LutName is cleared; both reach the
		/// definition in ApplyChanges. Any other result changes nothing.
		/// </summary>
		private void SelectChannelColor()
		{
			ColorPromptResults results = dialogService.PromptForColor(SliderMaxColor);
			if (results.Result == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.OK)
			{
				SliderMaxColor = results.Color;
				LutName = null;
			}
		}

		public ICommand AddColorMapCommand { get; }

		/// <summary>
		/// The new map starts on the channel's current user intensity range. Adding it fires the
		/// definition's CollectionChanged, whose handler creates the view model, picks its color
		/// and updates AddColorMapEnabled. This channel is then selected and the parent asked to
		/// expand.
		/// </summary>
		private void AddColorMap()
		{
			// Colormap count is always limited to 2
			if ((channelDefinition != null) && (channelDefinition.ColorMaps.Count < MaxColorMaps))
			{
				var colormap = new ColorMap
				{
					UserMaxPixelIntensity = channelDefinition.UserMaxPixelIntensity,
					UserMinPixelIntensity = channelDefinition.UserMinPixelIntensity
				};

				channelDefinition.ColorMaps.Add(colormap);

				IsSelected = true;
				parent.WantsExpanded = true;
			}
		}

		/// <summary>
		/// Enabled only with a definition, a color-correlation license, color mapping possible on
		/// the parent and fewer than MaxColorMaps maps; with 2 maps it is false whatever the
		/// license.
		/// </summary>
		void UpdateAddColorMapEnabled()
		{
			if (channelDefinition != null)
			{
				AddColorMapEnabled = IsColorCorrelationLicensed && IsColorMappingPossible && channelDefinition.ColorMaps.Count < MaxColorMaps;
			}
			else
			{
				AddColorMapEnabled = false;
			}
		}

		public bool AddColorMapEnabled
		{
			get => addColorMapEnabled;
            set
			{
				if (addColorMapEnabled != value)
				{
					addColorMapEnabled = value;
					OnPropertyChanged(nameof(AddColorMapEnabled));
				}
			}
		}
		#endregion

		/// <summary>
		/// Guid.Empty when there is no definition.
		/// </summary>
		public Guid Id => channelDefinition?.Guid ?? Guid.Empty;

		public bool IsExpanded
		{
			get => isExpanded;
			set
			{
				isExpanded = value;
				OnPropertyChanged(nameof(IsExpanded));
			}
		}

		/// <summary>
		/// Removal goes through the definition; the CollectionChanged handler then drops the
		/// wrapper and marks the color maps changed. It has no effect without a definition.
		/// </summary>
		public void RemoveColorMap(ColorMap colorMap)
		{
			channelDefinition?.ColorMaps.Remove(colorMap);
		}

		protected override void Close()
		{
			parent.WantsExpanded = false;
		}

		/// <summary>
		/// Single-use change detector: any PropertyChanged event sets the flag and nothing resets
		/// it, so ApplyChanges creates a fresh one per call.
		/// </summary>
		private class PropertyChangedHolder
		{
			public bool somethingChanged = false;

			public void PropertyChanged(object s, PropertyChangedEventArgs e)
			{
				somethingChanged = true;
			}
		}

		/// <summary>
		/// Detaches the handlers added by the constructor, InitializeColorMaps, the collection
		/// handler and the HistogramCalculator setter, so the parent, definition, color maps and
		/// calculator no longer reference this view model.
		/// </summary>
		protected override void OnDispose(bool disposing)
		{
			if (disposing)
			{
				parent.PropertyChanged -= parent_PropertyChanged;

				if (channelDefinition != null)
				{
					channelDefinition.ColorMaps.CollectionChanged -= channelDefinition_ColorMaps_CollectionChanged;
					channelDefinition.PropertyChanged -= channelDefinition_PropertyChanged;

					foreach (ColorMap item in channelDefinition.ColorMaps)
					{
						item.PropertyChanged -= colorMap_PropertyChanged;
					}

					foreach (ColorMap item in channelDefinition.ColorMaps)
					{
						item.PropertyChanged -= colorMap_PropertyChanged;
					}
				}

				if (histogramCalculator != null)
				{
					histogramCalculator.HistogramChanged -= histogramCalculator_HistogramChanged;
				}
			}

			base.OnDispose(disposing);
		}
	}
}
