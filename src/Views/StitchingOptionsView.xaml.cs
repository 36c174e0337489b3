/*
 * Code-behind for the stitching options view; the constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for StitchingOptionsView.xaml
    /// </summary>
    public partial class StitchingOptionsView : UserControl
    {
        public StitchingOptionsView()
        {
            InitializeComponent();
        }
    }
}
