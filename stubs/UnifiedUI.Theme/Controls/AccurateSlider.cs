// Stand-in for the unified UI accurate slider: a slider with a fine slider beside it (template part PART_FineSlider)
// that moves the same value; it reports the value as text when it changes. Its parts are made when first asked for.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace UnifiedUI.Controls
{
    [TemplatePart(Name = "PART_FineSlider", Type = typeof(FineSlider))]
    public class AccurateSlider : Slider
    {
        public static readonly RoutedEvent FineSliderValueTextChangedEvent = EventManager.RegisterRoutedEvent(
            "FineSliderValueTextChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<string>), typeof(AccurateSlider));

        static AccurateSlider()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AccurateSlider), new FrameworkPropertyMetadata(typeof(AccurateSlider)));
        }

        public event RoutedPropertyChangedEventHandler<string> FineSliderValueTextChanged
        {
            add { AddHandler(FineSliderValueTextChangedEvent, value); }
            remove { RemoveHandler(FineSliderValueTextChangedEvent, value); }
        }

        /// <summary>The fine slider part, there even before the slider is first measured (while it is collapsed).</summary>
        public FineSlider InternalFineSlider
        {
            get
            {
                ApplyTemplate();
                var fineSlider = GetTemplateChild("PART_FineSlider") as FineSlider;
                fineSlider?.ApplyTemplate();
                return fineSlider;
            }
        }

        public double RangeTickBarFrequency
        {
            get { return TickFrequency; }
            set { TickFrequency = value; }
        }

        public double FineDownTickBarFrequency { get; set; }

        public double FineUpTickBarFrequency { get; set; }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            RaiseEvent(new RoutedPropertyChangedEventArgs<string>(
                oldValue.ToString(CultureInfo.CurrentCulture), newValue.ToString(CultureInfo.CurrentCulture), FineSliderValueTextChangedEvent));
        }
    }
}
