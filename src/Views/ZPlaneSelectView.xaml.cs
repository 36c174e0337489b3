using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ZPlaneSelectView.xaml
    /// </summary>
    public partial class ZPlaneSelectView : UserControl
    {
        /// <summary>
        /// Hosts the plane index slider.
        /// </summary>
        public ZPlaneSelectView()
        {
            InitializeComponent();
        }
    }
}
