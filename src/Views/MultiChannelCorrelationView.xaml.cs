/*
 * Code-behind for the multi-channel correlation view.
 */
using System.Windows.Controls;

namespace Maps.UI.Views
{
    public partial class MultiChannelCorrelationView : UserControl
    {
        public MultiChannelCorrelationView()
        {
            this.InitializeComponent();
        }
    }
}
