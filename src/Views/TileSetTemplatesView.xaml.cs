using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// The list of tile set templates; its view model is the TileSetTemplatesViewModel.
    /// </summary>
    public partial class TileSetTemplatesView : UserControl
    {
        public TileSetTemplatesView()
        {
            InitializeComponent();
        }
    }
}
