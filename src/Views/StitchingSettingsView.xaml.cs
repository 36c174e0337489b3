/*
 * Code-behind for the stitching settings view, based on UserControlBase; the constructor only
 * loads its XAML content.
 */
using Maps.Plugins.Views;
using System.Runtime.CompilerServices;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for StitchingSettingsView.xaml
    /// </summary>
    public partial class StitchingSettingsView : UserControlBase
    {
        public StitchingSettingsView()
        {
            InitializeComponent();
        }
    }
}
