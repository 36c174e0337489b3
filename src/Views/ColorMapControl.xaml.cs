using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ColorMapControl.xaml
    /// </summary>
    public partial class ColorMapControl : UserControl
    {
        /// <summary>
        /// All behaviour is in XAML and bindings.
        /// </summary>
        public ColorMapControl()
        {
            InitializeComponent();
        }
    }
}
