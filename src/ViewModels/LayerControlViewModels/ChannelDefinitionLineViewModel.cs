/*
 * Represents one channel of a layer as a line in the layer control. It forwards visibility,
 * display name, selectability and color from the wrapped ChannelDefinition. It keeps a ColorBrush
 * that is either a solid brush of the channel color or a vertical gradient taken from the
 * channel's lookup table. The constructor hooks three channel events, which OnDispose unhooks
 * again, and subscribes to SelectChannel messages. Each message sets IsSelected to true only on
 * the line whose channel Guid matches. Setting IsVisible or Color writes to the channel and
 * applies the change at once.
 */
using System;
using Rendario.Applications.Perseus.Project;
using Maps.UI.ViewModels.Messages;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels.Messaging;
using Maps.Plugins.Interfaces.Services.DialogService;
using System.Windows.Input;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Interfaces.Services;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// Receives SelectChannel through IHandle after subscribing itself to the event aggregator in
    /// the constructor.
    /// </summary>
    public class ChannelDefinitionLineViewModel : ViewModelBase, IHandle<SelectChannel>
    {
        #region fields

        private readonly ChannelDefinition channel;
        private readonly IDialogService dialogService;
        private readonly ILayersManagerService layersManagerService;

        #endregion

        #region properties

        /// <summary>
        /// Created once in the constructor for this channel and the parent layer's Guid.
        /// </summary>
        public DeleteChannelDefinitionViewModel DeleteChannelDefinitionViewModel { get; }

        private ILookupTableService LookupTableService
        {
            // Resolved from MapsServices on every access rather than cached; UpdateColorBrush
            // guards the result with a null check.
            get { return MapsServices.GetService<ILookupTableService>(); }
        }

        #endregion
        #region constructor

        /// <summary>
        /// create an instance of LayerLineViewModel
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="parent"></param>
        public ChannelDefinitionLineViewModel(ChannelDefinition channel, VisibleLayerViewModel parent, IEventAggregator eventAggregator, IDialogService dialogService)
        {
            this.channel = channel;
            this.dialogService = dialogService;
            // Taken from MapsServices at construction instead of being passed in like
            // dialogService.
            this.layersManagerService = MapsServices.GetService<ILayersManagerService>();
            
            this.Parent = parent;
            // These three subscriptions keep the line in sync with the channel; OnDispose removes
            // exactly the same three handlers.
            this.channel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.Channel_PropertyChanged);
            this.channel.IsVisibleChanged += new EventHandler(this.Channel_IsVisibleChanged);
            this.channel.IntensityColorChanged += new EventHandler(Channel_IntensityColorChanged);
            
            this.SelectChannelColorCommand = new MapsCommand(_ => this.SelectChannelColor(),
              "SelectChannelColorCommand", false);

            // Gets the parent layer's Guid, so parent.Layer must be set when this line is built.
            this.DeleteChannelDefinitionViewModel = new DeleteChannelDefinitionViewModel(channel, parent.Layer.Guid);
            // Builds the first brush right away, so ColorBrush has a value before any channel
            // event fires.
            UpdateColorBrush();

            // From here on every published SelectChannel reaches Handle.
            eventAggregator.Subscribe(this);
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing with a fresh delegate works because delegates with the same target
                // and method compare equal.
                this.channel.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.Channel_PropertyChanged);
                this.channel.IsVisibleChanged -= new EventHandler(this.Channel_IsVisibleChanged);
                this.channel.IntensityColorChanged -= new EventHandler(this.Channel_IntensityColorChanged);
            }

            base.OnDispose(disposing);
        }

        #endregion

        #region event handlers

        private void Channel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Turns channel property names into this view model's property names. A
            // LookupTableName change rebuilds the brush, and other names are ignored.
            if (e.PropertyName.Equals("IsSelectable"))
            {
                this.OnPropertyChanged("IsSelectable");
            }
            else if (e.PropertyName.Equals("DisplayName"))
            {
                this.OnPropertyChanged("DisplayName");
            }
            else if (e.PropertyName.Equals("LookupTableName"))
            {
                UpdateColorBrush();
            }
        }

        private void Channel_IntensityColorChanged(object sender, EventArgs e)
        {
            // A color change raises Color and also rebuilds the brush, because the solid brush is
            // made from that color.
            this.OnPropertyChanged("Color");
            UpdateColorBrush();
        }

        private void Channel_IsVisibleChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged("IsVisible");
        }

        #endregion

        #region public interface

        /// <summary>
        /// Is this image visible (isn't it?)
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return this.channel.IsVisible;
            }
            set
            {
                // Applied at once, so toggling the checkbox changes the channel without any
                // separate confirmation.
                this.channel.IsVisible = value;
                this.channel.ApplyChanges();
            }
        }

        /// <summary>
        /// Flag determining whether this channel can be selected or not
        /// </summary>
        public bool IsSelectable
        {
            get { return this.channel.IsSelectable; }
        }

        /// <summary>
        /// Gets the layer's display name
        /// </summary>
        public string DisplayName
        {
            get { return this.channel.DisplayName; }
        }

        /// <summary>
        /// Gets the parent layer
        /// </summary>
        public VisibleLayerViewModel Parent { get; private set; }

        /// <summary>
        /// Gets the channel's id.
        /// </summary>
        public Guid Id
        {
            get { return this.channel.Guid; }
        }

        public Guid GroupId
        {
            get { return this.channel.GroupGuid; }
        }

        /// <summary>
        /// Gets and sets the channel's false color.
        /// </summary>
        public System.Windows.Media.Color Color
        {
            get
            {
                return this.channel.IntensityColor;
            }
            set
            {
                // As with IsVisible, the new color is applied right away; the channel then raises
                // IntensityColorChanged, which updates the brush.
                this.channel.IntensityColor = value;
                this.channel.ApplyChanges();
            }
        }

        private System.Windows.Media.Brush colorBrush;
        /// <summary>
        /// Gets the color brush.
        /// </summary>
        public System.Windows.Media.Brush ColorBrush
        {
            get { return colorBrush; }
            private set
            {
                // Notifies only when a different brush instance is assigned.
                if (colorBrush != value)
                {
                    colorBrush = value;
                    OnPropertyChanged("ColorBrush");
                }
            }
        }

        /// <summary>
        /// command for setting color channel
        /// </summary>
        public ICommand SelectChannelColorCommand { get; }

        #endregion

        #region methods

        private void SelectChannelColor()
        {
            // The prompt opens with the current color, and the channel changes only when the
            // dialog returns Ok; cancelling leaves it as it was.
            var colorPromptResults = this.dialogService.PromptForColor(this.Color);
            if (colorPromptResults.Result == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
            {
                this.Color = colorPromptResults.Color;
            }
        }

        #endregion
        public void Handle(SelectChannel message)
        {
            // Every subscribed line gets the same message, so one broadcast selects the matching
            // line and deselects all the others.
            IsSelected = (channel.Guid == message.ChannelGuid);
        }

        private bool isSelected = false;
        /// <summary>
        /// is selected
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Update color brush for lookup tables.
        /// </summary>
        private void UpdateColorBrush()
        {
            // The brush is built inside the base class's Asynchronize wrapper instead of directly
            // in the caller.
            Asynchronize(new Action(() =>
            {
                // No lookup table means a solid brush of the channel color; otherwise the gradient
                // for the table is tried.
                if (string.IsNullOrEmpty(this.channel.LookupTableName))
                {
                    ColorBrush = new System.Windows.Media.SolidColorBrush(this.Color);
                }
                else
                {
                    // If the service or the gradient is missing, the line below falls back to the
                    // solid color.
                    var gradientBrush = LookupTableService?.CreateGradientBrush(this.channel.LookupTableName, 0, 1);
                    if (gradientBrush != null)
                    {
                        // In relative coordinates y = 1 is the bottom, so the gradient runs from
                        // bottom to top of the swatch.
                        gradientBrush.StartPoint = new System.Windows.Point(0.5, 1);
                        gradientBrush.EndPoint = new System.Windows.Point(0.5, 0);
                        ColorBrush = gradientBrush;
                    }
                    else
                    {
                        ColorBrush = new System.Windows.Media.SolidColorBrush(this.Color);
                    }
                }
            }));
        }
    }
}
