using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for FiducialView.xaml
    /// </summary>
    public partial class FiducialView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the three markers are declared in markup.
        /// </summary>
        public FiducialView()
        {
            InitializeComponent();
        }
    }
}
