/*
 * A WPF user control that declares the dependency properties its XAML binds to and keeps one
 * colored indicator, ColorLedButton, in step with two of them. Many properties bind two-way by
 * default and update the source on every change, so edits in the control reach the bound source at
 * once. A preview left-click anywhere in the control marks the DataContext view model as selected.
 * Whenever TitleBackgroundColor or LutName changes, and once on Loaded, UpdateEllipseColor
 * repaints the indicator's foreground. It uses a vertical gradient from the lookup table service
 * when one is produced, and otherwise a solid brush of TitleBackgroundColor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ChannelCorrelationControl.xaml
    /// </summary>
    public partial class ChannelCorrelationControl : UserControl
    {
        /// <summary>
        /// UIPropertyMetadata sets no BindsTwoWayByDefault flag, so bindings to this property are
        /// one-way unless the binding itself asks for TwoWay.
        /// </summary>
        public static readonly DependencyProperty IndentThicknessProperty =
            DependencyProperty.Register("IndentThickness", typeof(Thickness), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(default(Thickness)));

        /// <summary>
        /// Defaults to 1.0; binds two-way by default and writes each change to the source
        /// immediately rather than when focus leaves.
        /// </summary>
        public static readonly DependencyProperty ChannelOpacityProperty =
            DependencyProperty.Register("ChannelOpacity", typeof(double), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(1.0) { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// Defaults to 1.0. No coerce or validate callback is registered here or on GrayMax, so the
        /// pair can hold any values the source supplies, including GrayMin above GrayMax.
        /// </summary>
        public static readonly DependencyProperty GrayMinProperty =
            DependencyProperty.Register("GrayMin", typeof(double), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(1.0) { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// Defaults to 65535.0; two-way with immediate source updates, like GrayMin.
        /// </summary>
        public static readonly DependencyProperty GrayMaxProperty =
            DependencyProperty.Register("GrayMax", typeof(double), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(65535.0) { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        /// <summary>
        /// Besides its own bindings, this color is the indicator's fallback when no lookup-table
        /// brush is available, so OnPropertyChanged repaints the indicator whenever it changes.
        /// </summary>
        public static readonly DependencyProperty TitleBackgroundColorProperty =
            DependencyProperty.Register("TitleBackgroundColor", typeof(Color), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(Colors.White));

        public static readonly DependencyProperty TitleTextColorProperty =
            DependencyProperty.Register("TitleTextColor", typeof(Color), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(Colors.Black));

        /// <summary>
        /// Defaults to white; unlike TitleBackgroundColor, a change here triggers no code in this
        /// class.
        /// </summary>
        public static readonly DependencyProperty ChannelCorrelationColorProperty =
            DependencyProperty.Register("ChannelCorrelationColor", typeof(Color), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(Colors.White));

        /// <summary>
        /// Bindings and XAML use the registered name "SelectChannelColorCommand"; the field name
        /// matters only to the CLR wrapper below.
        /// </summary>
        public static readonly DependencyProperty SelectChannelColorCommandProppery =
            DependencyProperty.Register("SelectChannelColorCommand", typeof(ICommand), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Defaults to null, and a null name is passed to CreateGradientBrush as is; any change
        /// repaints the indicator.
        /// </summary>
        public static readonly DependencyProperty LutNameProperty =
            DependencyProperty.Register("LutName", typeof(string), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(null));
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Defaults to true, so the control starts expanded unless the source says otherwise.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(Boolean), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(true)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        public static readonly DependencyProperty ChannelIsVisibleProperty =
            DependencyProperty.Register("ChannelIsVisible", typeof(Boolean), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(true)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        /// <summary>
        /// Holds a Visibility rather than a bool. Its default is Hidden, which still reserves
        /// layout space, unlike Collapsed.
        /// </summary>
        public static readonly DependencyProperty IsAdditiveVisibilityProperty =
            DependencyProperty.Register("IsAdditiveVisibility", typeof(Visibility), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(Visibility.Hidden)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        public static readonly DependencyProperty ChannelIsAdditiveProperty =
            DependencyProperty.Register("ChannelIsAdditive", typeof(Boolean), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(false)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        public static readonly DependencyProperty SaturationVisibleProperty =
            DependencyProperty.Register("SaturationVisible", typeof(Boolean), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(false)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        public static readonly DependencyProperty SaturationWarningEnabledProperty =
            DependencyProperty.Register("SaturationWarningEnabled", typeof(Boolean), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(false)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        public static readonly DependencyProperty AutoRangeCommandProperty =
            DependencyProperty.Register("AutoRangeCommand", typeof(ICommand), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(null));

        public static readonly DependencyProperty AddColorCommandProperty =
            DependencyProperty.Register("AddColorCommand", typeof(ICommand), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(null));

        /// <summary>
        /// The parameterless metadata with DefaultValue set in the initializer gives the same 1.0
        /// default as passing it to the constructor.
        /// </summary>
        public static readonly DependencyProperty GammaProperty =
            DependencyProperty.Register("Gamma", typeof(double), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata()
                {
                    DefaultValue = 1.0,
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        /// <summary>
        /// One-way by default. Nothing in this class links it to Gamma; any reset behavior lives in
        /// the bindings.
        /// </summary>
        public static readonly DependencyProperty DefaultGammaProperty =
            DependencyProperty.Register("DefaultGamma", typeof(double), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(1.0));

        /// <summary>
        /// This control-level flag is distinct from the view model's IsSelected that the click
        /// handler sets; it changes only through bindings or direct assignment.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(ChannelCorrelationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty AddColorButtonEnabledProperty =
            DependencyProperty.Register("AddColorButtonEnabled", typeof(bool), typeof(ChannelCorrelationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty AddColorButtonVisibleProperty =
            DependencyProperty.Register("AddColorButtonVisible", typeof(bool), typeof(ChannelCorrelationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty ChooseChannelColorEnabledProperty =
            DependencyProperty.Register("ChooseChannelColorEnabled", typeof(bool), typeof(ChannelCorrelationControl), new UIPropertyMetadata(false));

        /// <summary>
        /// The service is looked up on every access, not cached. UpdateEllipseColor guards a null
        /// result with the null-conditional call.
        /// </summary>
        private ILookupTableService LookupTableService => MapsServices.GetService<ILookupTableService>();

        public ChannelCorrelationControl()
        {
            // Loads the XAML and assigns named elements such as ColorLedButton, which
            // UpdateEllipseColor writes to.
            InitializeComponent();
        }

        /// <summary>
        /// The CLR wrappers from here down only forward to GetValue and SetValue; bindings and
        /// styles bypass them, so change logic belongs in OnPropertyChanged, not in a setter.
        /// </summary>
        public Thickness IndentThickness
        {
            get { return (Thickness)GetValue(IndentThicknessProperty); }
            set { SetValue(IndentThicknessProperty, value); }
        }
        public double ChannelOpacity
        {
            get { return (double)GetValue(ChannelOpacityProperty); }
            set { SetValue(ChannelOpacityProperty, value); }
        }

        public double GrayMin
        {
            get { return (double)GetValue(GrayMinProperty); }
            set { SetValue(GrayMinProperty, value); }
        }

        public double GrayMax
        {
            get { return (double)GetValue(GrayMaxProperty); }
            set { SetValue(GrayMaxProperty, value); }
        }

        public Color TitleBackgroundColor
        {
            get { return (Color)GetValue(TitleBackgroundColorProperty); }
            set { SetValue(TitleBackgroundColorProperty, value); }
        }

        public Color TitleTextColor
        {
            get { return (Color)GetValue(TitleTextColorProperty); }
            set { SetValue(TitleTextColorProperty, value); }
        }

        public Color ChannelCorrelationColor
        {
            get { return (Color)GetValue(ChannelCorrelationColorProperty); }
            set { SetValue(ChannelCorrelationColorProperty, value); }
        }

        public ICommand SelectChannelColorCommand
        {
            get { return (ICommand)GetValue(SelectChannelColorCommandProppery); }
            set { SetValue(SelectChannelColorCommandProppery, value); }
        }

        public string LutName
        {
            get { return (string)GetValue(LutNameProperty); }
            set { SetValue(LutNameProperty, value); }
        }
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        public Boolean IsExpanded
        {
            get { return (Boolean)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }
        public Boolean ChannelIsVisible
        {
            get { return (Boolean)GetValue(ChannelIsVisibleProperty); }
            set { SetValue(ChannelIsVisibleProperty, value); }
        }
        public Visibility IsAdditiveVisibility
        {
            get { return (Visibility)GetValue(IsAdditiveVisibilityProperty); }
            set { SetValue(IsAdditiveVisibilityProperty, value); }
        }
        public Boolean ChannelIsAdditive
        {
            get { return (Boolean)GetValue(ChannelIsAdditiveProperty); }
            set { SetValue(ChannelIsAdditiveProperty, value); }
        }
        public Boolean SaturationVisible
        {
            get { return (Boolean)GetValue(SaturationVisibleProperty); }
            set { SetValue(SaturationVisibleProperty, value); }
        }

        public Boolean SaturationWarningEnabled
        {
            get { return (Boolean)GetValue(SaturationWarningEnabledProperty); }
            set { SetValue(SaturationWarningEnabledProperty, value); }
        }

        public ICommand AutoRangeCommand
        {
            get { return (ICommand)GetValue(AutoRangeCommandProperty); }
            set { SetValue(AutoRangeCommandProperty, value); }
        }

        public ICommand AddColorCommand
        {
            get { return (ICommand)GetValue(AddColorCommandProperty); }
            set { SetValue(AddColorCommandProperty, value); }
        }

        public Double Gamma
        {
            get { return (Double)GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }

        public Double DefaultGamma
        {
            get { return (Double)GetValue(DefaultGammaProperty); }
            set { SetValue(DefaultGammaProperty, value); }
        }

        public Boolean IsSelected
        {
            get { return (Boolean)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public Boolean AddColorButtonEnabled
        {
            get { return (Boolean)GetValue(AddColorButtonEnabledProperty); }
            set { SetValue(AddColorButtonEnabledProperty, value); }
        }
        public Boolean AddColorButtonVisible
        {
            get { return (Boolean)GetValue(AddColorButtonVisibleProperty); }
            set { SetValue(AddColorButtonVisibleProperty, value); }
        }
        public Boolean ChooseChannelColorEnabled
        {
            get { return (Boolean)GetValue(ChooseChannelColorEnabledProperty); }
            set { SetValue(ChooseChannelColorEnabledProperty, value); }
        }

        /// <summary>
        /// Preview is the tunneling phase, so this runs before child controls handle the click and
        /// still selects when a child button consumes it. The cast requires the DataContext to be a
        /// ChannelCorrelationViewModel; any other object throws InvalidCastException, and null
        /// throws NullReferenceException.
        /// </summary>
        private void UserControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ((ChannelCorrelationViewModel)DataContext).IsSelected = true;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Calling the base first keeps WPF's own change processing running for every property.
            base.OnPropertyChanged(e);

            // Only these two properties affect the indicator brush.
            if (e.Property == TitleBackgroundColorProperty || e.Property == LutNameProperty)
            {
                UpdateEllipseColor();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Default values raise no property-change notification, so without this call the
            // indicator would keep its XAML brush whenever neither property is ever set.
            UpdateEllipseColor();
        }

        /// <summary>
        /// Picks the indicator brush: a gradient for LutName spanning offsets 0.0 to 1.0 when the
        /// service exists and returns one, else a solid TitleBackgroundColor brush.
        /// </summary>
        private void UpdateEllipseColor()
        {
            var lutBrush = LookupTableService?.CreateGradientBrush(LutName, 0.0, 1.0);
            if (lutBrush != null)
            {
                // StartPoint (0.5, 1.0) to EndPoint (0.5, 0.0) runs the gradient up the vertical
                // center line, so its start is drawn at the bottom and its end at the top.
                lutBrush.StartPoint = new Point(0.5, 1.0);
                lutBrush.EndPoint = new Point(0.5, 0.0);
                ColorLedButton.Foreground = lutBrush;
            }
            else
            {
                // Reached when the service is unavailable or returns no brush for the current
                // LutName, including a null name.
                ColorLedButton.Foreground = new SolidColorBrush(TitleBackgroundColor);
            }
        }
    }
}
