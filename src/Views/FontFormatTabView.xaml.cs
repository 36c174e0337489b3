using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for FontFormatTabView.xaml
    /// </summary>
    public partial class FontFormatTabView : UserControl
    {
        /// <summary>
        /// Creates the view; all of its content is defined in the matching XAML.
        /// </summary>
        public FontFormatTabView()
        {
            InitializeComponent();
        }
    }
}
