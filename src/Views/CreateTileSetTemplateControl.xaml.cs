/*
 * Code-behind that only loads the control's XAML layout, with no logic of its own.
 */
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for CreateTileSetTemplateControl.xaml
    /// </summary>
    public partial class CreateTileSetTemplateControl : UserControl
    {
        public CreateTileSetTemplateControl()
        {
            InitializeComponent();
        }
    }
}
