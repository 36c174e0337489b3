using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace Maps.UI.Views
{
	/// <summary>
	/// Used to notify the user of busy status or a severity.
	/// A spinning wheel will be rendered if Loading is true.
	/// A button-like bubble will be rendered if Severity is not none.
	/// If Loading is true, then the bubble that shows when the severity is info should not be rendered.
	/// 
	/// Example Usage:
	/// xmlns:uc="clr-namespace:Maps.UI.Views">
	/// <uc:SpinningWheelView Loading="{BindingPath=DataContext.IsBusy}" Severity="{BindingPath=DataContext.Severity}"/>
	/// </summary>
	public partial class SpinningWheelView : UserControl
    {
		#region Properties
		public static readonly DependencyProperty LoadingProperty =
            DependencyProperty.Register("Loading", typeof(bool), typeof(SpinningWheelView),
                                        new PropertyMetadata(false));

		public static readonly DependencyProperty StatusBubbleColorProperty =
			DependencyProperty.Register("StatusBubbleColor", typeof(SolidColorBrush), typeof(SpinningWheelView),
										new PropertyMetadata(new SolidColorBrush(Colors.Pink)));

		public static readonly DependencyProperty SeverityProperty =
			DependencyProperty.Register("Severity", typeof(string), typeof(SpinningWheelView),
										new PropertyMetadata("None"));
		public static readonly DependencyProperty BubbleClickedCommandProperty =
			DependencyProperty.Register("BubbleClickedCommand", typeof(ICommand), typeof(SpinningWheelView),
										new UIPropertyMetadata(null));
		/// <summary>
		/// When true the wheel is visible; it keeps spinning while hidden because the storyboard
		/// starts on Loaded and repeats forever.
		/// </summary>
		public bool Loading
        {
            get { return (bool) GetValue(LoadingProperty); }
            set { SetValue(LoadingProperty, value); }
        }
		public SolidColorBrush StatusBubbleColor {
			get { return (SolidColorBrush)GetValue(StatusBubbleColorProperty); }
			set { SetValue(StatusBubbleColorProperty, value); }
		}
		public string Severity {
			get { return (string)GetValue(SeverityProperty); }
			// Values other than None, Warning or Info are dropped and the old value is kept; a
			// binding writes the dependency property directly and skips this check.
			set { if (value == "None" || value == "Warning" || value == "Info") SetValue(SeverityProperty, value); }
		}
		/// <summary>
		/// Run when the status bubble is clicked; null by default, so a click does nothing until a
		/// command is bound.
		/// </summary>
		public ICommand BubbleClickedCommand {
			get { return (ICommand)GetValue(BubbleClickedCommandProperty); }
			set { SetValue(BubbleClickedCommandProperty, value); }
		}
		#endregion

		public SpinningWheelView()
        {
            InitializeComponent();
        }
    }
}
