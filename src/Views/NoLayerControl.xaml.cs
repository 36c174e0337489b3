/*
 * Code-behind that only loads the control's XAML-defined layout.
 */
using System.Windows.Controls;

namespace Maps.UI.Views
{
    public partial class NoLayerControl
    {
        public NoLayerControl()
        {
            InitializeComponent();
        }
    }
}
