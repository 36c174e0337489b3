using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ChannelGroupControl.xaml
    /// </summary>
    public partial class ChannelGroupControl : UserControl
    {
        /// <summary>
        /// All behaviour is in XAML and bindings.
        /// </summary>
        public ChannelGroupControl()
        {
            InitializeComponent();
        }
    }
}
