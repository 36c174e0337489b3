/*
 * Two-thumb range slider made of a lower and an upper slider whose change handlers keep the lower
 * value at or below the upper one and, when UseDiscreteValues is set, round each to a whole
 * number. The handlers are attached only on Loaded, so values arriving through bindings at startup
 * are not rewritten by the coupling.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
	/// <summary>
	/// Interaction logic for RangeSlider.xaml
	/// </summary>
	public partial class RangeSlider : UserControl
	{
		public RangeSlider()
		{
			InitializeComponent();

			// Set the event handlers in the loaded so that values from the ui don't override values from binding.
			this.Loaded += Slider_Loaded;
		}

		private void Slider_Loaded(object sender, RoutedEventArgs e)
		{
			LowerSlider.ValueChanged += LowerSlider_ValueChanged;
			UpperSlider.ValueChanged += UpperSlider_ValueChanged;
		}

		private void LowerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (UseDiscreteValues)
			{
				// Writing Value raises ValueChanged again, but the second pass finds a whole
				// number and changes nothing; Math.Round rounds halves to even, so 2.5 becomes 2.
				LowerSlider.Value = Math.Round(LowerSlider.Value, 0);
			}

			// Pushes the upper thumb up when the lower one passes it: lower 7 against upper 5 sets
			// upper to 7, whose handler then leaves lower at 7.
			UpperSlider.Value = Math.Max(UpperSlider.Value, LowerSlider.Value);
		}

		private void UpperSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (UseDiscreteValues)
			{
				UpperSlider.Value = Math.Round(UpperSlider.Value, 0);
			}

			// Mirror of the lower handler: upper 3 against lower 5 pulls lower down to 3.
			LowerSlider.Value = Math.Min(UpperSlider.Value, LowerSlider.Value);
		}

		public bool UseDiscreteValues
		{
			get
			{
				return (bool)GetValue(UseDiscreteValuesProperty);
			}
			set
			{
				SetValue(UseDiscreteValuesProperty, value);
			}
		}
		public static readonly DependencyProperty UseDiscreteValuesProperty =
			DependencyProperty.Register("UseDiscreteValues", typeof(bool), typeof(RangeSlider), new UIPropertyMetadata(false));

		public double SmallChange
		{
			get
			{
				return (double)GetValue(SmallChangeProperty);
			}
			set
			{
				SetValue(SmallChangeProperty, value);
			}
		}
		public static readonly DependencyProperty SmallChangeProperty =
			DependencyProperty.Register("SmallChange", typeof(double), typeof(RangeSlider), new UIPropertyMetadata(1.0));

		public double Minimum
		{
			get
			{
				return (double)GetValue(MinimumProperty);
			}
			set
			{
				SetValue(MinimumProperty, value);
			}
		}
		public static readonly DependencyProperty MinimumProperty =
			DependencyProperty.Register("Minimum", typeof(double), typeof(RangeSlider), new UIPropertyMetadata(0.0));

		public double LowerValue
		{
			get
			{
				return (double)GetValue(LowerValueProperty);
			}
			set
			{
				SetValue(LowerValueProperty, value);
			}
		}
		public static readonly DependencyProperty LowerValueProperty =
			DependencyProperty.Register("LowerValue", typeof(double), typeof(RangeSlider), new UIPropertyMetadata(0.0));

		public double UpperValue
		{
			get
			{
				return (double)GetValue(UpperValueProperty);
			}
			set
			{
				SetValue(UpperValueProperty, value);
			}
		}
		public static readonly DependencyProperty UpperValueProperty =
			DependencyProperty.Register("UpperValue", typeof(double), typeof(RangeSlider), new UIPropertyMetadata(0.0));

		public double Maximum
		{
			get
			{
				return (double)GetValue(MaximumProperty);
			}
			set
			{
				SetValue(MaximumProperty, value);
			}
		}
		/// <summary>
		/// Defaults give a 0 to 1 range with both values at 0 and a small change of 1.
		/// </summary>
		public static readonly DependencyProperty MaximumProperty =
			DependencyProperty.Register("Maximum", typeof(double), typeof(RangeSlider), new UIPropertyMetadata(1.0));
	}
}
