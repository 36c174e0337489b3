/*
 * Backs the layer-edit panel for multi-channel layers. Setting CurrentLayer detaches from the
 * previous layer and attaches to the new layer, its pyramid attributes and its channel and group
 * collections. It then rebuilds the plugin controls and the group, channel and holder view-model
 * lists. Edits to channel display properties, color maps or additive opacity mark changes as
 * pending and restart a one-shot debounce timer. When the timer fires, ApplyChanges pushes each
 * channel's edits and the additive opacity back to the layer. Channel selection runs through
 * SelectedChannel, the SelectChannel message and lastSelectedChannelGuid, which lets a rebuild
 * restore the previous selection. The range panel's open state lives in the layout service.
 */
namespace Maps.UI.ViewModels
{
  using Rendario.Applications.Perseus.Interfaces;
  using Rendario.Applications.Perseus.Project;
  using Maps.Common;
  using Maps.Common.ImageAnalysis;
  using Maps.Common.Services;
  using Maps.Licensing;
  using Maps.Licensing.Interfaces;
  using Maps.Plugins.Data;
  using Maps.Plugins.DataTypes;
  using Maps.Plugins.Interfaces;
  using Maps.Plugins.Interfaces.Controls;
  using Maps.Plugins.Interfaces.Logging;
  using Maps.Plugins.Interfaces.Services;
  using Maps.Plugins.Interfaces.Services.DialogService;
  using Maps.Plugins.Services;
  using Maps.Plugins.ViewModels;
  using Maps.Plugins.ViewModels.Messaging;
  using Maps.UI.ViewModels.Interfaces;
  using Maps.UI.ViewModels.Messages;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Collections.Specialized;
  using System.ComponentModel;
  using System.Configuration;
  using System.Linq;
  using System.Timers;
  using System.Windows;
  using Log = Maps.Plugins.Services.Log;

  public class MultiChannelCorrelationViewModel : ViewModelBase, IOnSelectedChanged, IHandle<SelectChannel>, ILayerDependant
  {
    private readonly IImageAnalysisManager imageAnalysisManager;
    private readonly IImagePyramidManager imagePyramidManager;
    private readonly LayoutService layoutService;
    private readonly IEventAggregator eventAggregator;
    /// <summary>
    /// Pyramid attributes of the current layer. This view model disposes them when the layer
    /// changes or on dispose. The value stays null while the layer's pyramid does not exist yet,
    /// and UpdateState then switches the range and color controls off.
    /// </summary>
    private IImagePyramidAttributes imagePyramidAttributes;
    private IProjectService projectService;
    private IUIPluginContainer uiPluginContainer;

    /// <summary>
    /// One-shot timer that batches rapid edits: each Debounce restarts it, and ApplyChanges runs
    /// only once the interval passes with no new edit. OnDispose sets it to null, which is why
    /// every use checks for null.
    /// </summary>
    private System.Timers.Timer debounceTimer;

    private IProjectService ProjectService
    {
      get
      {
        // The service is resolved on first access and cached, so later reads reuse the same
        // instance.
        return this.projectService ?? (this.projectService = MapsServices.GetService<IProjectService>());
      }
    }

    public MultiChannelCorrelationViewModel(IImageAnalysisManager imageAnalysisManager, IImagePyramidManager imagePyramidManager)
    {
      this.debounceTimer = new System.Timers.Timer(TimeSpan.FromSeconds(2.0).TotalMilliseconds);

      // The 0.5 default is also copied into userAdditiveOpacity, so enabling additive opacity
      // before any user edit restores 0.5.
      this.additiveOpacity = 0.5;
      this.userAdditiveOpacity = this.additiveOpacity;

      lastSelectedChannelGuid = Guid.Empty;

      this.imageAnalysisManager = imageAnalysisManager;
      this.imagePyramidManager = imagePyramidManager;

      this.IsColorCorrelationLicensed = MapsServices.GetService<ILicenseService>().GetLicense(LicenseOptionName.ColorCorrelation).IsActivated;

      this.ApplyChangesCommand = new MapsCommand(x => this.ApplyChanges(), "ApplyChangesCommand");
      // The lifted comparison makes a null Channels give false, so select-all is only executable
      // with at least two channels.
      this.OnCheckedAllCommand = new MapsCommand(x => this.SelectAll(), x => this.Channels?.Count > 1, "OnCheckedAllCommand");

      imageAnalysisManager.AnalyzersChanged += this.imageAnalysisManager_AnalyzersChanged;
      imagePyramidManager.ImagePyramidAdded += this.ImagePyramidManager_ImagePyramidAdded;

      // The setting is taken as milliseconds, because Timer.Interval is in milliseconds. For
      // example, "500" gives a half-second debounce instead of the 2000 ms default. A value
      // double.Parse cannot read throws here and fails construction.
      var debounceTimeout = ConfigurationManager.AppSettings["ChannelColorCorrelation.DebounceTimeout"];
      if (!string.IsNullOrEmpty(debounceTimeout))
      {
        this.debounceTimer.Interval = double.Parse(debounceTimeout);
      }

      // AutoReset false makes the timer fire once per burst of edits instead of repeatedly.
      this.debounceTimer.AutoReset = false;
      this.debounceTimer.Elapsed += this.debounceTimer_Elapsed;

      this.layoutService = MapsServices.GetService<ILayoutService>() as LayoutService;
      this.layoutService.PropertyChanged += this.LayoutService_PropertyChanged;

      this.ProjectService.CurrentProjectChanged += this.ProjectService_CurrentProjectChanged;

      this.eventAggregator = MapsServices.GetService<IEventAggregator>();
      // Registers this instance as a receiver, so SelectChannel messages reach Handle.
      this.eventAggregator.Subscribe(this);

      this.uiPluginContainer = MapsServices.GetService<IUIPluginContainer>();
    }

    /// <summary>
    /// WantsExpanded reads the layout service directly, so its binding must be refreshed whenever
    /// the panel is toggled from elsewhere.
    /// </summary>
    private void LayoutService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(LayoutService.RangeEditPanelVisibility))
      {
        OnPropertyChanged(nameof(WantsExpanded));
      }
    }

    /// <summary>
    /// Works as a toggle. When every selectable channel is visible (IsAllChecked true), all of them
    /// are hidden. When visibility is mixed (null) or all are hidden (false), all are shown.
    /// Non-selectable channels keep their state. Each visibility change comes back through
    /// channel_PropertyChanged and restarts the debounce.
    /// </summary>
    private void SelectAll()
    {
      var useAdd = IsAllChecked == null || IsAllChecked == false;
      foreach (var channel in this.Channels)
      {
        if (channel.ChannelIsSelectable)
        {
          channel.ChannelIsVisible = useAdd;
        }
      }
    }

    /// <summary>
    /// Covers a layer whose pyramid did not exist yet when CurrentLayer was set, so
    /// GetPyramidAttributes returned null there. Attributes are attached only when the added
    /// pyramid carries the current layer's Guid.
    /// </summary>
    private void ImagePyramidManager_ImagePyramidAdded(object sender, PyramidChangedEventArgs e)
    {
      if (this.CurrentLayer != null && e.LayerGuid == this.CurrentLayer.Guid)
      {
        this.imagePyramidAttributes = imagePyramidManager.GetPyramidAttributes(e.LayerGuid);
        this.imagePyramidAttributes.Changed += this.imagePyramidAttributes_Changed;
      }
    }

    private void ProjectService_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
    {
      // Writing false stores Collapsed in the layout service, so a newly opened project starts
      // with the range panel closed.
      WantsExpanded = false;
    }

    /// <summary>
    /// Fires once the debounce interval passes without a new Debounce call. The null check covers
    /// an Elapsed arriving after OnDispose has cleared the timer.
    /// </summary>
    private void debounceTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      if (this.debounceTimer is not null)
      {
        this.debounceTimer?.Stop();
        ApplyChanges();
      }
    }

    /// <summary>
    /// Read once in the constructor and never updated afterwards.
    /// </summary>
    public bool IsColorCorrelationLicensed { get; private set; }

    private bool isColorMappingPossible;
    public bool IsColorMappingPossible
    {
      get
      {
        return this.isColorMappingPossible;
      }
      private set
      {
        if (this.isColorMappingPossible != value)
        {
          this.isColorMappingPossible = value;
          this.OnPropertyChanged(nameof(this.IsColorMappingPossible));
        }
      }
    }

    private bool isChannelCorrelationVisible;
    public bool IsChannelCorrelationVisible
    {
      get
      {
        return this.isChannelCorrelationVisible;
      }
      private set
      {
        if (this.isChannelCorrelationVisible != value)
        {
          this.isChannelCorrelationVisible = value;
          this.OnPropertyChanged(nameof(this.IsChannelCorrelationVisible));
        }
      }
    }

    public bool IsSelectedStitchingChannelEnabled
    {
      get
      {
        // All four conditions must hold: a layer is set, it grants Edit permission, the stitching
        // quantification license is activated, and the application is not the offline viewer. The
        // license and application services are queried again on every read.
        return this.currentLayer is not null &&
          this.currentLayer.Permissions.HasFlag(LayerPermission.Edit) &&
          MapsServices.GetService<ILicenseService>().GetLicense(LicenseOptionName.StitchingQuantification).IsActivated &&
          !MapsServices.GetService<IApplicationService>().IsOfflineViewer;
      }
    }

    public bool StitchingChannelAvialable
    {
      get
      {
        // True only for a tile layer that has a chosen reference channel.
        return this.currentLayer is TileLayer && this.SelectedStitchingChannel is not null;
      }
    }

    private ChannelCorrelationViewModel selectedStitchingChannel;
    public ChannelCorrelationViewModel SelectedStitchingChannel
    {
      get
      {
        return this.selectedStitchingChannel;
      }

      set
      {
        if (this.selectedStitchingChannel != value)
        {
          // The channel's position in ChannelDefinitions, found by matching value.Id to the
          // definition Guid, becomes the tile layer's ReferenceChannelIndex. For a null value or a
          // non-tile layer, the selection is cleared and no layer is touched.
          if (value is not null && this.CurrentLayer is TileLayer tileLayer)
          {
            var newIndex = tileLayer.ChannelDefinitions.FirstOrDefault(c => c.Guid == value.Id);
            tileLayer.ReferenceChannelIndex = tileLayer.ChannelDefinitions.IndexOf(newIndex);
            this.selectedStitchingChannel = value;
          }
          else
          {
            this.selectedStitchingChannel = null;
          }

          this.OnPropertyChanged(nameof(this.SelectedStitchingChannel));
          this.OnPropertyChanged(nameof(this.StitchingChannelAvialable));
        }
      }
    }

    private ILayer currentLayer;
    public ILayer CurrentLayer
    {
      get
      {
        return this.currentLayer;
      }
      set
      {
        // The order matters: handlers on the old attributes, tile layer and channel collections
        // are removed before the field changes. Handlers are then attached to the new layer,
        // content is rebuilt, and only then are the derived flags set and notifications raised.
        if (value != this.currentLayer)
        {
          // The attributes belong to this view model, so they are unhooked and disposed along with
          // the old layer.
          if (this.imagePyramidAttributes is not null)
          {
            this.imagePyramidAttributes.Changed -= this.imagePyramidAttributes_Changed;
            this.imagePyramidAttributes.Dispose();
            this.imagePyramidAttributes = null;
          }

          var isVisible = false;
          var channelsVisible = false;

          if (this.currentLayer is not null && this.currentLayer is TileLayer)
          {
            ((TileLayer)this.currentLayer).PropertyChanged -= this.currentLayer_PropertyChanged;
          }

          var oldMultiChannelLayer = this.currentLayer as MultiChannelVisibleLayer;
          if (oldMultiChannelLayer is not null)
          {
            oldMultiChannelLayer.ChannelDefinitions.CollectionChanged -= this.ChannelDefinitions_CollectionChanged;
            oldMultiChannelLayer.ChannelGroups.CollectionChanged -= this.ChannelGroups_CollectionChanged;
          }

          this.currentLayer = value;

          if (this.currentLayer is not null)
          {
            // This can be null until the pyramid for this layer exists;
            // ImagePyramidManager_ImagePyramidAdded attaches it later.
            this.imagePyramidAttributes = this.imagePyramidManager.GetPyramidAttributes(this.currentLayer.Guid);
            if (this.imagePyramidAttributes is not null)
            {
              this.imagePyramidAttributes.Changed += this.imagePyramidAttributes_Changed;
            }

            // Visibility rules by layer type. A tile layer shows the panel but shows channels only
            // once tiles are acquired. An image pyramid or large image layer shows both. Any other
            // layer shows neither.
            if (this.currentLayer is TileLayer tileLayer)
            {
              isVisible = true;
              ((TileLayer)this.currentLayer).PropertyChanged += this.currentLayer_PropertyChanged;
              channelsVisible = tileLayer.HasAcquiredTiles;
            }
            else
            {
              // Only the field is cleared here; StitchingChannelAvialable is notified at the end
              // of the setter.
              this.selectedStitchingChannel = null;
              if (this.currentLayer is ImagePyramidLayer or LargeImageLayer)
              {
                isVisible = true;
                channelsVisible = true;
              }
            }

            var multiChannelLayer = this.currentLayer as MultiChannelVisibleLayer;
            if (multiChannelLayer is not null)
            {
              multiChannelLayer.ChannelDefinitions.CollectionChanged += this.ChannelDefinitions_CollectionChanged;
              multiChannelLayer.ChannelGroups.CollectionChanged += this.ChannelGroups_CollectionChanged;
            }

            this.RefreshPluginControl();

            // The channel rebuild is handed to Asynchronize instead of running inline. Plugin
            // controls, by contrast, were refreshed synchronously just above.
            this.Asynchronize(this.RefreshMultiChannelContent);
          }
          // The pending additive opacity follows the new layer and becomes null when the layer is
          // not visible or is null. userAdditiveOpacity is left alone, so the user's last value
          // survives layer switches.
          if (this.currentLayer is IVisibleLayer)
          {
            this.additiveOpacity = ((IVisibleLayer)this.currentLayer).AdditiveOpacity;
          }
          else
          {
            this.additiveOpacity = null;
          }

          this.UpdateState();

          this.IsEditable = this.currentLayer is IVisibleLayer;
          this.IsVisible = isVisible;
          this.ChannelsVisible = channelsVisible;

          this.OnPropertyChanged(nameof(this.CurrentLayer));

          this.OnPropertyChanged(nameof(this.AdditiveOpacity));
          this.OnPropertyChanged(nameof(this.AdditiveOpacityIsEnabled));
          this.OnPropertyChanged(nameof(this.AdditiveOpacityIsVisible));

          this.OnPropertyChanged(nameof(this.Opacity));

          this.OnPropertyChanged(nameof(this.AutoCBVisible));
          this.OnPropertyChanged(nameof(this.AutoCBEnabled));
          this.OnPropertyChanged(nameof(this.AutoCBCorrection));
          this.OnPropertyChanged(nameof(this.StitchingChannelAvialable));
        }
      }
    }

    /// <summary>
    /// Any add, remove or replace in the layer's definitions triggers a full rebuild of the channel
    /// lists.
    /// </summary>
    private void ChannelDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      this.Asynchronize(this.RefreshMultiChannelContent);
    }

    private void ChannelGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      this.Asynchronize(this.RefreshMultiChannelContent);

    }

    private List<PluginLayerEditControlViewModel> pluginControls;
    public List<PluginLayerEditControlViewModel> PluginControls
    {
      get
      {
        return this.pluginControls;
      }

      private set
      {
        if (this.pluginControls != value)
        {
          this.pluginControls = value;
          this.OnPropertyChanged(nameof(this.PluginControls));
        }
      }
    }

    /// <summary>
    /// Collects every plugin edit control whose CanServe accepts an adapter for the visible layer.
    /// Each one is wrapped in a view model tagged with the layer's plugin Guid. Non-visible layers
    /// get an empty list. On any exception an error dialog is shown and the failure is logged, and
    /// PluginControls keeps its previous value.
    /// </summary>
    private void RefreshPluginControl()
    {
      try
      {
        var viewModels = new List<PluginLayerEditControlViewModel>();
        var layerCopy = this.currentLayer;
        if (layerCopy is IVisibleLayer visibleLayer)
        {
          var controls = uiPluginContainer.GetControlInterfaces<IVisibleLayerVisualizationEditControl>().Where(c => c.CanServe(visibleLayer.CreateAdapter()));
          if (controls.Any())
          {
            foreach (var control in controls)
            {
              viewModels.Add(new PluginLayerEditControlViewModel(visibleLayer.PluginGuid, control.Header, control.Control, control.RequestedPositionInUi));
            }
          }
          // OrderBy is stable, so controls requesting the same position keep the order the plugin
          // container returned them in.
          this.PluginControls = viewModels.OrderBy(lc => lc.Position).ToList();
        }
        else
        {
          this.PluginControls = viewModels;
        }
      }
      catch (Exception exp)
      {
        var msg = "Failed to get plugin controls for visible layer";
        MapsServices.GetService<IDialogService>().ShowUnexpectedError(msg, exp, true);
        Log.Error($"{nameof(MultiChannelCorrelationViewModel)}: {msg}", exp);
      }
    }

    /// <summary>
    /// Changed attributes may alter CanChangeMinMax or CanApplyColorMaps, so the derived flags are
    /// recomputed.
    /// </summary>
    private void imagePyramidAttributes_Changed(object sender, System.EventArgs e)
    {
      this.Asynchronize(this.UpdateState);
      this.OnPropertyChanged(nameof(this.AutoCBEnabled));
    }

    /// <summary>
    /// Only TileLayer instances are subscribed here, so every branch sees a tile layer's property
    /// names.
    /// </summary>
    private void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      if (args.PropertyName == nameof(TileLayer.ChannelDefinitions))
      {
        this.Asynchronize(this.RefreshMultiChannelContent);
      }
      else if (args.PropertyName == nameof(TileLayer.ChannelGroups))
      {
        this.Asynchronize(this.RefreshMultiChannelContent);
      }
      else if (args.PropertyName == nameof(TileLayer.ReferenceChannelIndex))
      {
        UpdateStitchingChannelForTileLayer();
      }
      else if (args.PropertyName == nameof(TileLayer.HasAcquiredTiles))
      {
        // Channels appear once the first tiles are acquired. If no stitching channel is chosen
        // yet, it is then taken from ReferenceChannelIndex.
        if (this.CurrentLayer is TileLayer tileLayer)
        {
          ChannelsVisible = tileLayer.HasAcquiredTiles;
          if (tileLayer.HasAcquiredTiles && SelectedStitchingChannel == null)
          {
            UpdateStitchingChannelForTileLayer();
          }
        }
        OnPropertyChanged(nameof(StitchingChannelAvialable));
      }
      else if (args.PropertyName == nameof(TileLayer.AllTilesAreAcquired))
      {
        this.OnPropertyChanged(nameof(this.AutoCBEnabled));
      }
      else if (args.PropertyName == nameof(IVisibleLayer.AdditiveOpacity))
      {
        // Only the pending field is updated, not userAdditiveOpacity, so an opacity coming from
        // the layer does not overwrite the value remembered from the user.
        if (this.CurrentLayer is VisibleLayerBase castedLayer)
        {
          this.additiveOpacity = castedLayer.AdditiveOpacity;
          this.OnPropertyChanged(nameof(this.AdditiveOpacity));
        }
      }
    }

    /// <summary>
    /// Finds the channel whose ChannelIndex, meaning its definition index, equals the tile layer's
    /// ReferenceChannelIndex and selects it for stitching. If none matches, the selection is left
    /// as it was, but both notifications are still raised.
    /// </summary>
    private void UpdateStitchingChannelForTileLayer()
    {
      if (this.CurrentLayer is TileLayer tileLayer && this.Channels is not null)
      {
        foreach (var ch in this.Channels)
        {
          if (ch.ChannelIndex == tileLayer.ReferenceChannelIndex)
          {
            SelectedStitchingChannel = ch;
            break;
          }
        }
        this.OnPropertyChanged(nameof(this.SelectedStitchingChannel));
        this.OnPropertyChanged(nameof(this.StitchingChannelAvialable));
      }
    }

    /// <summary>
    /// Attaches the first TileSetHistogramCalculator registered for the changed Guid to the
    /// matching channel view model. Only the first definition carrying that Guid is handled.
    /// </summary>
    private void imageAnalysisManager_AnalyzersChanged(object sender, AnalyzersChangedEventArgs e)
    {
      this.Synchronize(() =>
      {
        var layerCopy = this.CurrentLayer as IMultiChannelVisibleLayer;
        if (layerCopy is not null && this.Channels is not null)
        {
          for (int i = 0; i < layerCopy.ChannelDefinitions.Count; ++i)
          {
            // The Count check skips definitions that have no view model yet. Example of the index
            // mapping: with 4 channels, definition 1 maps to Channels[4 - 1 - 1] = Channels[2].
            if (i < this.Channels.Count && layerCopy.ChannelDefinitions[i].Guid == e.Guid)
            {
              // Channels is built in reverse definition order (see RefreshMultiChannelContent).
              var channel = this.Channels[this.Channels.Count - 1 - i];

              foreach (var analyzer in this.imageAnalysisManager.GetAnalyzers(e.Guid, typeof(TileSetHistogramCalculator)))
              {
                if (analyzer is TileSetHistogramCalculator)
                {
                  channel.HistogramCalculator = analyzer as TileSetHistogramCalculator;
                  break;
                }
              }

              return;
            }
          }
        }
      }
      );
    }

    /// <summary>
    /// Derives three flags from the pyramid attributes. For example, CanApplyColorMaps true with
    /// CanChangeMinMax false gives color mapping on, the range expander off (which also collapses
    /// the panel), and correlation hidden. Without attributes, all three are off.
    /// </summary>
    private void UpdateState()
    {
      if (this.imagePyramidAttributes is not null)
      {
        ExpanderIsEnabled = this.imagePyramidAttributes.CanChangeMinMax;
        IsColorMappingPossible = this.imagePyramidAttributes.CanApplyColorMaps;
        IsChannelCorrelationVisible = this.imagePyramidAttributes.CanApplyColorMaps && this.imagePyramidAttributes.CanChangeMinMax;
      }
      else
      {
        ExpanderIsEnabled = false;
        IsColorMappingPossible = false;
        IsChannelCorrelationVisible = false;
      }
    }

    private void channel_Selected(object sender, System.EventArgs e)
    {
      // This view model is subscribed to SelectChannel, so the message also reaches its own
      // Handle, which records the Guid and updates SelectedChannel.
      eventAggregator.PublishOnCurrentThread(new SelectChannel { ChannelGuid = ((ChannelCorrelationViewModel)sender).Id });
    }

    public double Opacity
    {
      get
      {
        // Reports full opacity (1.0) when no layer is set. Unlike the channel and additive
        // settings, writes go straight to the layer without debouncing, and they are ignored when
        // no layer is set.
        return this.CurrentLayer is not null ? this.CurrentLayer.Opacity : 1.0;
      }
      set
      {
        if (this.CurrentLayer is not null)
        {
          this.CurrentLayer.Opacity = value;
          this.OnPropertyChanged("Opacity");
        }
      }
    }


    /// <summary>
    /// True only when some additive channel shows its additive control and at least one channel is
    /// non-additive. If every channel is additive, or Channels is null, the slider stays hidden.
    /// </summary>
    public bool AdditiveOpacityIsVisible
    {
      get
      {
        if (this.channels != null)
        {
          if (this.channels.Any(c => c.ChannelIsAdditive && c.ChannelIsAdditiveVisibility == Visibility.Visible))
            return this.channels.Any(c => c.ChannelIsAdditive == false);
          else
            return false;
        }
        else
          return false;
      }
    }

    /// <summary>
    /// A null additiveOpacity means disabled: the lifted null &gt;= 0.0 comparison is false.
    /// Enabling restores the user's last value, or 0.5 if there is none. Either change is only
    /// written to the layer by ApplyChanges after the debounce.
    /// </summary>
    public bool AdditiveOpacityIsEnabled
    {
      get
      {
        return this.additiveOpacity >= 0.0;
      }
      set
      {
        if (value != this.AdditiveOpacityIsEnabled)
        {
          if (value)
          {
            this.additiveOpacity = this.userAdditiveOpacity ?? 0.5;
          }
          else
          {
            this.additiveOpacity = null;
          }
          this.OnPropertyChanged(nameof(this.AdditiveOpacity));
          this.OnPropertyChanged(nameof(this.AdditiveOpacityIsEnabled));
          this.Debounce();
        }
      }
    }

    /// <summary>
    /// Pending additive opacity for the layer, where null means the feature is off. It is written
    /// to the layer by ApplyChanges.
    /// </summary>
    private double? additiveOpacity;
    /// <summary>
    /// Last value the user entered. It is restored when the feature is re-enabled and is never
    /// overwritten by values coming from the layer.
    /// </summary>
    private double? userAdditiveOpacity;

    public double AdditiveOpacity
    {
      get
      {
        // Reads as 0 when no layer is set or the feature is disabled, so bindings always get a
        // number.
        if (this.CurrentLayer is not null && this.additiveOpacity.HasValue)
        {
          return this.additiveOpacity.Value;
        }
        else
        {
          return 0;
        }
      }
      set
      {
        if (this.CurrentLayer is not null)
        {
          // Setting a value also enables the feature. For example, 0.3 stores 0.3 in both fields,
          // makes AdditiveOpacityIsEnabled true and restarts the debounce.
          this.userAdditiveOpacity = this.additiveOpacity = value;
          this.OnPropertyChanged(nameof(this.AdditiveOpacity));
          this.OnPropertyChanged(nameof(this.AdditiveOpacityIsEnabled));
          this.Debounce();
        }
      }
    }

    public bool AutoCBEnabled
    {
      get
      {
        // Automatic correction can be toggled only on a tile layer that is still acquiring tiles;
        // it turns off once AllTilesAreAcquired becomes true.
        return this.CurrentLayer is not null &&
          this.CurrentLayer is TileLayer tileLayer && !tileLayer.AllTilesAreAcquired;
      }
    }

    public bool AutoCBCorrection
    {
      get
      {
        return this.CurrentLayer is not null &&
          this.CurrentLayer is TileLayer tileLayer && tileLayer.AutoCBCorrection;
      }
      // Written straight to the tile layer without debouncing; for non-tile layers the write is
      // ignored.
      set
      {
        if (this.CurrentLayer is not null &&
          this.CurrentLayer is TileLayer tileLayer)
        {
          tileLayer.AutoCBCorrection = value;
          OnPropertyChanged(nameof(AutoCBCorrection));
        }
      }
    }

    public bool AutoCBVisible
    {
      get
      {
        return this.CurrentLayer is not null && this.CurrentLayer is TileLayer;
      }
    }

    private bool isEditable;
    public bool IsEditable
    {
      get
      {
        return this.isEditable;
      }
      set
      {
        if (this.isEditable != value)
        {
          this.isEditable = value;
          this.OnPropertyChanged(nameof(this.IsEditable));
        }
      }
    }

    private bool isVisible;
    public bool IsVisible
    {
      get
      {
        return this.isVisible;
      }
      set
      {
        if (this.isVisible != value)
        {
          this.isVisible = value;
          this.OnPropertyChanged(nameof(this.IsVisible));
        }
      }
    }


    /// <summary>
    /// Does nothing; the method is present to satisfy IOnSelectedChanged.
    /// </summary>
    public void OnSelectedChanged(bool isSelected)
    {
      return;
    }

    private bool channelsVisible;
    public bool ChannelsVisible
    {
      get
      {
        return this.channelsVisible;
      }
      set
      {
        if (this.channelsVisible != value)
        {
          this.channelsVisible = value;
          this.OnPropertyChanged(nameof(this.ChannelsVisible));
        }
      }
    }

    private bool expanderIsEnabled;
    public bool ExpanderIsEnabled
    {
      get
      {
        return this.expanderIsEnabled;
      }
      // No equality check, so every UpdateState pass re-raises the notification and retries
      // auto-selection. Disabling the expander also collapses the panel.
      set
      {
        this.expanderIsEnabled = value;
        if (!value)
        {
          WantsExpanded = false;
        }

        SelectChannelIfNeeded();
        this.OnPropertyChanged(nameof(ExpanderIsEnabled));
      }
    }

    public bool WantsExpanded
    {
      get
      {
        // Has no local field: the open state is the layout service's RangeEditPanelVisibility, so
        // other views toggling the panel are reflected here.
        return this.layoutService.RangeEditPanelVisibility == Visibility.Visible;
      }
      set
      {
        if (WantsExpanded != value)
        {
          this.layoutService.RangeEditPanelVisibility = value ? Visibility.Visible : Visibility.Collapsed;
          SelectChannelIfNeeded();
          OnPropertyChanged(nameof(WantsExpanded));
        }
      }
    }

    /// <summary>
    /// When the range panel is open and usable but no channel is selected, the first selectable
    /// channel is picked.
    /// </summary>
    private void SelectChannelIfNeeded()
    {
      if (WantsExpanded && ExpanderIsEnabled && SelectedChannel == null && Channels?.Count > 0)
      {
        // Channels is in reverse definition order, so the first selectable entry corresponds to
        // the highest definition index.
        foreach (var channel in Channels)
        {
          if (channel.ChannelIsSelectable)
          {
            SelectedChannel = channel;
            break;
          }
        }
      }
    }

    public event EventHandler SelectedChannelChanged;
    private void OnSelectedChannelChanged()
    {
      // Raised before the PropertyChanged for SelectedChannel, so listeners see the new value in
      // both.
      SelectedChannelChanged?.Invoke(this, EventArgs.Empty);
    }

    private ChannelCorrelationViewModel selectedChannel;
    public ChannelCorrelationViewModel SelectedChannel
    {
      get
      {
        return this.selectedChannel;
      }
      set
      {
        // Keeps IsSelected exclusive: the old channel's flag is cleared before the new one's is
        // set.
        if (this.selectedChannel != value)
        {
          if (this.selectedChannel != null)
          {
            this.selectedChannel.IsSelected = false;
          }

          this.selectedChannel = value;

          if (this.selectedChannel != null)
          {
            this.selectedChannel.IsSelected = true;
          }

          OnSelectedChannelChanged();
          OnPropertyChanged(nameof(SelectedChannel));
        }
      }
    }

    /// <summary>
    /// Subset of Channels whose CanBeStitched is true, in the same reversed order; rebuilt with
    /// each refresh.
    /// </summary>
    private ReadOnlyCollection<ChannelCorrelationViewModel> stitchingChannels;
    public ReadOnlyCollection<ChannelCorrelationViewModel> StitchingChannels
    {
      get
      {
        return this.stitchingChannels;
      }
      private set
      {
        if (this.stitchingChannels != value)
        {
          this.stitchingChannels = value;
          this.OnPropertyChanged(nameof(this.StitchingChannels));
        }
      }
    }

    private ReadOnlyCollection<ChannelCorrelationViewModel> channels;
    public ReadOnlyCollection<ChannelCorrelationViewModel> Channels
    {
      get
      {
        return this.channels;
      }
      // This view model owns the channel view models. Replaced ones are unhooked and disposed, and
      // SelectedChannel is cleared first so the old selection's IsSelected is reset while it is
      // still live.
      set
      {
        if (this.channels != value)
        {
          SelectedChannel = null;

          if (this.channels != null)
          {
            foreach (var channel in this.channels)
            {
              channel.PropertyChanged -= this.channel_PropertyChanged;

              channel.ColorMaps.CollectionChanged -= this.channel_ColorMaps_CollectionChanged;

              channel.Selected -= this.channel_Selected;

              channel.Dispose();
            }
          }

          this.channels = value;

          if (this.channels != null)
          {
            foreach (var channel in this.channels)
            {
              channel.PropertyChanged += this.channel_PropertyChanged;
              channel.ColorMaps.CollectionChanged += this.channel_ColorMaps_CollectionChanged;
              channel.Selected += this.channel_Selected;
            }

            // The stitching reference is only looked up once a tile layer has acquired tiles;
            // before that, the HasAcquiredTiles branch of currentLayer_PropertyChanged handles it.
            if (this.CurrentLayer is TileLayer tileLayer && tileLayer.HasAcquiredTiles)
            {
              this.UpdateStitchingChannelForTileLayer();
            }
          }

          this.OnPropertyChanged(nameof(this.Channels));
        }
      }
    }

    /// <summary>
    /// Color map list edits mark changes pending and restart the debounce. For a tile layer this
    /// happens only once all tiles are acquired; image pyramid and large image layers always
    /// qualify, and other layer types are ignored.
    /// </summary>
    private void channel_ColorMaps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
      if (this.currentLayer is not null)
      {
        if (this.currentLayer is TileLayer tileLayer)
        {
          if (tileLayer.AllTilesAreAcquired)
          {
            this.ApplyChangesEnabled = true;
            this.Debounce();
          }
        }
        else if (this.currentLayer is ImagePyramidLayer)
        {
          this.ApplyChangesEnabled = true;
          this.Debounce();
        }
        else if (this.currentLayer is LargeImageLayer)
        {
          this.ApplyChangesEnabled = true;
          this.Debounce();
        }
      }
    }

    private void channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // When the selected channel's selectability changes, it is deselected and
      // SelectChannelIfNeeded picks the first selectable channel, which may be the same one again
      // if it is still selectable.
      if (SelectedChannel == sender && e.PropertyName.Equals("ChannelIsSelectable"))
      {
        SelectedChannel = null;
        SelectChannelIfNeeded();
      }

      if (this.currentLayer is not null)
      {
        // These display properties, plus any property named with a ColorMap prefix, mark changes
        // pending for tile, image pyramid and large image layers. Each such change restarts the
        // debounce.
        if (e.PropertyName.Equals("Opacity") ||
          e.PropertyName.Equals("Gamma") ||
          e.PropertyName.Equals("IsInverted") ||
          e.PropertyName.Equals("SliderMaxColor") ||
          e.PropertyName.Equals("LutName") ||
          e.PropertyName.Equals("GrayMin") ||
          e.PropertyName.Equals("GrayMax") ||
          e.PropertyName.Equals("ChannelIsVisible") ||
          e.PropertyName.Equals("ChannelIsAdditive") ||
          e.PropertyName.StartsWith("ColorMap") ||
          e.PropertyName.Equals(nameof(ChannelCorrelationViewModel.SaturationWarningEnabled))
          )
        {
          if (this.currentLayer is TileLayer)
          {
            this.ApplyChangesEnabled = true;
            this.Debounce();
          }
          else if (this.currentLayer is ImagePyramidLayer)
          {
            this.ApplyChangesEnabled = true;
            this.Debounce();
          }
          else if (this.currentLayer is LargeImageLayer)
          {
            this.ApplyChangesEnabled = true;
            this.Debounce();
          }
        }
      }

      // Toggling a channel's additive mode changes whether the additive slider should appear.
      if (e.PropertyName.Equals("ChannelIsAdditive"))
      {
        OnPropertyChanged(nameof(this.AdditiveOpacityIsVisible));
      }
      // Any other property change, such as a visibility toggle, re-evaluates the select-all
      // command and the header's tri-state.
      if (!e.PropertyName.Equals("IsAllChecked") && !e.PropertyName.Equals("IsAllCheckedUndetermined"))
      {
        OnCheckedAllCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(IsAllChecked));
        OnPropertyChanged(nameof(IsAllCheckedUndetermined));
      }
    }

    private ReadOnlyCollection<ChannelGroupViewModel> channelGroups;
    public ReadOnlyCollection<ChannelGroupViewModel> ChannelGroups
    {
      get
      {
        return this.channelGroups;
      }
      set
      {
        if (this.channelGroups != value)
        {
          this.channelGroups = value;
          this.OnPropertyChanged(nameof(this.ChannelGroups));
        }
      }
    }

    private ReadOnlyCollection<MultiChannelContentHolder> multiChannelContentHolders;
    public ReadOnlyCollection<MultiChannelContentHolder> MultiChannelContentHolders
    {
      get
      {
        return this.multiChannelContentHolders;
      }
      set
      {
        if (this.multiChannelContentHolders != value)
        {
          this.multiChannelContentHolders = value;
          this.OnPropertyChanged(nameof(this.MultiChannelContentHolders));
        }
      }
    }

    /// <summary>
    /// Rebuilds the view models from the layer in reverse order. For example, definitions [A, B, C]
    /// give Channels [C, B, A] with ChannelIndex 2, 1, 0. Histogram calculators are attached, the
    /// selection is restored from lastSelectedChannelGuid, and the stitching list is filled.
    /// Channels are then assigned to groups and the holders are built. A layer that is not
    /// multi-channel yields empty lists and no selection.
    /// </summary>
    private void RefreshMultiChannelContent()
    {
      var channelGroupsList = new List<ChannelGroupViewModel>();
      var channelsList = new List<ChannelCorrelationViewModel>();

      var layerCopy = this.CurrentLayer as IMultiChannelVisibleLayer;
      if (layerCopy is not null)
      {
        var oldChannelGroups = this.ChannelGroups;
        var oldChannels = this.Channels;
        var oldSelectedChannel = this.SelectedChannel;

        try
        {
          for (int i = layerCopy.ChannelGroups.Count - 1; i >= 0; --i)
          {
            var group = layerCopy.ChannelGroups[i];

            var vm = new ChannelGroupViewModel(this, group);
            channelGroupsList.Add(vm);
          }
          // Groups are published before their Channels are filled; the grouping loop further down
          // assigns them.
          this.ChannelGroups = channelGroupsList.AsReadOnly();

          for (int i = layerCopy.ChannelDefinitions.Count - 1; i >= 0; --i)
          {
            var channelDefinition = layerCopy.ChannelDefinitions[i];

            var vm = new ChannelCorrelationViewModel(this, channelDefinition, i, this.DialogService);
            channelsList.Add(vm);

            Guid id = channelDefinition.Guid;
            foreach (var analyzer in this.imageAnalysisManager.GetAnalyzers(id, typeof(TileSetHistogramCalculator)))
            {
              if (analyzer is TileSetHistogramCalculator)
              {
                vm.HistogramCalculator = analyzer as TileSetHistogramCalculator;
                break;
              }
            }
          }

          this.Channels = channelsList.AsReadOnly();

          // The result is null when no new channel carries the remembered Guid.
          this.SelectedChannel = this.Channels
            .FirstOrDefault(c => c.Id == this.lastSelectedChannelGuid);

          this.StitchingChannels = this.Channels.Where(x => x.CanBeStitched).ToList().AsReadOnly();

        }
        catch (Exception exp)
        {
          // On failure the exception is logged, the previous groups, channels and selection are
          // put back, and the method returns before groups and holders are rebuilt.
          var msg = "Failed to refresh multi channel content";
          Log.Error($"{nameof(MultiChannelCorrelationViewModel)}: {msg}", exp);

          this.ChannelGroups = oldChannelGroups;
          this.Channels = oldChannels;
          this.SelectedChannel = oldSelectedChannel;
          return;
        }
      }
      else
      {
        this.ChannelGroups = channelGroupsList.AsReadOnly();
        this.Channels = channelsList.AsReadOnly();
        this.SelectedChannel = null;
      }

      // Each group receives the channels whose ChannelGroupGuid equals its Guid, keeping the
      // reversed order.
      for (int g = 0; g < channelGroupsList.Count; ++g)
      {
        var channelGroupViewModel = channelGroupsList[g];
        var groupChannels = channelsList.Where(c => c.ChannelGroupGuid == channelGroupViewModel.Guid).ToList();
        channelGroupViewModel.Channels = groupChannels.AsReadOnly();
      }

      // Ungrouped channels come first, then one holder per group. For example, channels [C in G1,
      // B ungrouped, A ungrouped] with group [G1] give holders [B, A, G1].
      var holders = new List<MultiChannelContentHolder>();
      foreach (var channel in channelsList)
      {
        if (channel.ChannelGroupGuid == Guid.Empty)
        {
          holders.Add(new MultiChannelContentHolder(this, channel));
        }
      }

      foreach (var channelGroup in channelGroupsList)
      {
        holders.Add(new MultiChannelContentHolder(this, channelGroup));
      }

      this.MultiChannelContentHolders = holders.AsReadOnly();
    }

    #region Channel Correlation

    /// <summary>
    /// Stop followed by Start restarts the countdown. With a 2000 ms interval, edits at 0 s and 1.5
    /// s apply at 3.5 s.
    /// </summary>
    private void Debounce()
    {
      if (this.debounceTimer is not null)
      {
        this.debounceTimer?.Stop();
        this.debounceTimer?.Start();
      }
    }

    private bool applyChangesEnabled;
    /// <summary>
    /// Set to true by each pending edit and cleared by ApplyChanges.
    /// </summary>
    public bool ApplyChangesEnabled
    {
      get
      {
        return this.applyChangesEnabled;
      }
      set
      {
        if (this.applyChangesEnabled != value)
        {
          this.applyChangesEnabled = value;
          this.OnPropertyChanged(nameof(this.ApplyChangesEnabled));
        }
      }
    }

    public IMapsCommand ApplyChangesCommand { get; }
    public IMapsCommand OnCheckedAllCommand { get; }

    /// <summary>
    /// Tri-state header that ignores non-selectable channels. Visibility [true, false, true] on
    /// three selectable channels gives null. With no selectable channels, both All checks pass and
    /// the result is true.
    /// </summary>
    public bool? IsAllChecked
    {
      get
      {
        if (AreAllChannelsChecked())
        {
          return true;
        }

        if (AreAllChannelsUnchecked())
        {
          return false;
        }

        return null;
      }
    }

    /// <summary>
    /// True exactly when IsAllChecked is null.
    /// </summary>
    public bool IsAllCheckedUndetermined
    {
      get
      {
        return !AreAllChannelsChecked() && !AreAllChannelsUnchecked();
      }
    }

    private bool AreAllChannelsChecked()
    {
      return this.Channels.All(ch => ch.ChannelIsVisible || !ch.ChannelIsSelectable);
    }

    private bool AreAllChannelsUnchecked()
    {
      return this.Channels.All(ch => !ch.ChannelIsVisible || !ch.ChannelIsSelectable);
    }

    /// <summary>
    /// Unhooks and disposes the channels, pyramid attributes and timer, and detaches the layer,
    /// layout, project, analysis and pyramid handlers. Elapsed is removed before the timer is
    /// disposed, and the field is nulled so Debounce and debounceTimer_Elapsed do nothing
    /// afterwards.
    /// </summary>
    protected override void OnDispose(bool disposing)
    {
      if (disposing)
      {
        if (this.channels != null)
        {
          foreach (var channel in this.channels)
          {
            channel.PropertyChanged -= this.channel_PropertyChanged;
            channel.ColorMaps.CollectionChanged -= this.channel_ColorMaps_CollectionChanged;
            channel.Selected -= this.channel_Selected;
            channel.Dispose();
          }
        }

        if (this.imagePyramidAttributes is not null)
        {
          this.imagePyramidAttributes.Changed -= this.imagePyramidAttributes_Changed;
          this.imagePyramidAttributes.Dispose();
          this.imagePyramidAttributes = null;
        }

        if (this.currentLayer is not null && this.currentLayer is TileLayer)
        {
          ((TileLayer)this.currentLayer).PropertyChanged -= this.currentLayer_PropertyChanged;
        }

        var layerCopy = this.currentLayer as MultiChannelVisibleLayer;
        if (layerCopy is not null)
        {
          layerCopy.ChannelDefinitions.CollectionChanged -= this.ChannelDefinitions_CollectionChanged;
          layerCopy.ChannelGroups.CollectionChanged -= this.ChannelGroups_CollectionChanged;
        }


        this.layoutService.PropertyChanged -= this.LayoutService_PropertyChanged;

        this.ProjectService.CurrentProjectChanged -= this.ProjectService_CurrentProjectChanged;

        this.debounceTimer.Elapsed -= this.debounceTimer_Elapsed;
        this.imageAnalysisManager.AnalyzersChanged -= this.imageAnalysisManager_AnalyzersChanged;
        this.imagePyramidManager.ImagePyramidAdded -= this.ImagePyramidManager_ImagePyramidAdded;
        this.debounceTimer?.Dispose();
        this.debounceTimer = null;
      }

      base.OnDispose(disposing);
    }

    /// <summary>
    /// Reached from the Apply command and from the debounce timer. Each channel commits its own
    /// pending edits first. The additive opacity is then written to a visible layer, where null
    /// turns the feature off. Finally the pending flag is cleared.
    /// </summary>
    private void ApplyChanges()
    {
      foreach (var channel in this.Channels)
      {
        channel.ApplyChanges();
      }

      var castedLayer = this.currentLayer as IVisibleLayer;
      if (castedLayer is not null)
      {
        castedLayer.AdditiveOpacity = this.additiveOpacity;
      }

      this.ApplyChangesEnabled = false;
    }

    /// <summary>
    /// Survives rebuilds so RefreshMultiChannelContent can reselect the same channel after the
    /// layer's content changes.
    /// </summary>
    private Guid lastSelectedChannelGuid;

    public void Handle(SelectChannel message)
    {
      // The Guid is stored even when no current channel matches, so a later rebuild can select it.
      // The loop does not break, so the last channel with that Id wins.
      lastSelectedChannelGuid = message.ChannelGuid;
      if (Channels is not null)
      {
        foreach (var channel in Channels)
        {
          if (channel.Id == message.ChannelGuid)
            SelectedChannel = channel;
        }
      }
    }
    #endregion Channel Correlation

    public string GetCurrentLayerName()
    {
      // Returns null when no layer is set.
      return CurrentLayer?.DisplayName;
    }
  }
}
