/*
 * Code-behind for the focal plane setup view, which only loads its markup-defined layout and adds
 * no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Maps.UI.Workflows.Views
{
	/// <summary>
	/// Interaction logic for FocalPlaneDefinitionStepView.xaml
	/// </summary>
	public partial class FocalPlaneDefinitionStepView : UserControl
	{
		public FocalPlaneDefinitionStepView()
		{           
			InitializeComponent();
		}
    }
}
