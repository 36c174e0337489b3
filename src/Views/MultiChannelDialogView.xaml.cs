/*
 * Code-behind for the multi-channel dialog view.
 */
using System.Windows.Controls;

namespace Maps.UI.Views
{
    public partial class MultiChannelDialogView : UserControl
    {
        public MultiChannelDialogView()
        {
            this.InitializeComponent();
        }
    }
}
