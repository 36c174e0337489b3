using System.Windows.Controls;

namespace Maps.UI.Views
{
	/// <summary>
	/// Interaction logic for AnnotationControl.xaml
	/// </summary>
	public partial class AnnotationControl : UserControl
	{
		/// <summary>
		/// Holds no logic of its own beyond loading its XAML.
		/// </summary>
		public AnnotationControl()
		{
			this.InitializeComponent();
		}
	}
}
