/*
 * Code-behind for the settings view that only loads its XAML.
 */
using System.Windows.Controls;
using Maps.Plugins.Views;

namespace Maps.UI.Views
{
	public partial class ApplicationSettingsView : UserControlBase
	{
		public ApplicationSettingsView()
		{
			InitializeComponent();
		}
	}
}
