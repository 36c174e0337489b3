/*
 * Hosts a histogram with a slider and exposes orientation and title settings to its markup. On
 * load it turns SliderOrientation into the IsSliderHorizontal and IsSliderVertical flags and gives
 * a 1-unit border to only one of the two parts. DisplayChannelName shows or collapses the title
 * through a change callback. SliderOrientation is read only at load, so changing it later does not
 * update the flags or the borders.
 */
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Represents a histogram with a slider control intended to edit the histogram control points.
    /// </summary>
    public partial class HistogramSliderControl : UserControl
    {
        public HistogramSliderControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Fixes Width at the width measured when the control loaded, so after this the control
            // no longer sizes itself to its container.
            this.Width = this.ActualWidth;

            // Computed once here. The two flags are always opposite because Orientation has only
            // these two values.
            IsSliderHorizontal = SliderOrientation == Orientation.Horizontal;
            IsSliderVertical = SliderOrientation == Orientation.Vertical;

            // A vertical slider puts the border on the histogram part, and a horizontal slider
            // puts it on the dual slider part.
            HistoSliderBorder.BorderThickness = new Thickness(IsSliderVertical ? 1 : 0);
            DualSliderBorder.BorderThickness = new Thickness(IsSliderHorizontal ? 1 : 0);
        }
        #region " DisplayChannelName "

        public static readonly DependencyProperty DisplayChannelNameProperty = DependencyProperty.Register(
            "DisplayChannelName",
            typeof(bool),
            typeof(HistogramSliderControl),
            new PropertyMetadata(false, UpdateTitle)
        );
        
        public bool DisplayChannelName
        {
            get { return (bool)GetValue(DisplayChannelNameProperty); }
            set { SetValue(DisplayChannelNameProperty, value); }
        }

        /// <summary>
        /// Runs only when DisplayChannelName actually changes, so the default false never fires it,
        /// and the title starts with the visibility its markup gives. True shows the title, and
        /// false collapses it so it takes no layout space.
        /// </summary>
        private static void UpdateTitle(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var histogramSliderCtrl = (HistogramSliderControl)d;
            histogramSliderCtrl.title.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region " SliderOrientation "

        public static readonly DependencyProperty SliderOrientationProperty = DependencyProperty.Register(
            "SliderOrientation",
            typeof(Orientation),
            typeof(HistogramSliderControl),
            new PropertyMetadata(Orientation.Vertical)
        );
        
        public Orientation SliderOrientation
        {
            get { return (Orientation)GetValue(SliderOrientationProperty); }
            set { SetValue(SliderOrientationProperty, value); }
        }

        #endregion

        #region " IsSliderHorizontal "

        public static readonly DependencyProperty IsSliderHorizontalProperty = DependencyProperty.Register(
            "IsSliderHorizontal",
            typeof(bool),
            typeof(HistogramSliderControl),
            new PropertyMetadata(false)
        );

        /// <summary>
        /// The setter is private, so this control writes the value only in UserControl_Loaded, from
        /// SliderOrientation.
        /// </summary>
        public bool IsSliderHorizontal
        {
            get { return (bool)GetValue(IsSliderHorizontalProperty); }
            private set { SetValue(IsSliderHorizontalProperty, value); }
        }
        #endregion

        #region " IsSliderVertical "

        /// <summary>
        /// Defaults to true to agree with SliderOrientation's default of Vertical before the
        /// control has loaded.
        /// </summary>
        public static readonly DependencyProperty IsSliderVerticalProperty = DependencyProperty.Register(
            "IsSliderVertical",
            typeof(bool),
            typeof(HistogramSliderControl),
            new PropertyMetadata(true)
        );

        public bool IsSliderVertical
        {
            get { return (bool)GetValue(IsSliderVerticalProperty); }
            private set { SetValue(IsSliderVerticalProperty, value); }
        }

        #endregion
    }
}
