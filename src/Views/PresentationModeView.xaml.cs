using System.Windows;
using System.Windows.Controls;
using Maps.Plugins.Services;

namespace Maps.UI.Views
{
	/// <summary>
	/// Interaction logic for PresentationModeView.xaml
	/// </summary>
	public partial class PresentationModeView : UserControl
	{
		public PresentationModeView()
		{
			// All behaviour comes from bindings declared in the XAML.
			this.InitializeComponent();
		}
	}
}
