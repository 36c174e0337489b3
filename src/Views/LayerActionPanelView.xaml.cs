using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for LayerActionPanelView.xaml
    /// </summary>
    public partial class LayerActionPanelView : UserControl
    {
        public LayerActionPanelView()
        {
            // No code-behind logic; the toolbar is built from its markup.
            InitializeComponent();
        }
    }
}
