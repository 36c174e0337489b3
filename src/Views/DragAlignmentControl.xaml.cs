using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for DragAlignmentControl.xaml
    /// </summary>
    public partial class DragAlignmentControl : UserControl
    {
        /// <summary>
        /// All behaviour is in XAML and bindings.
        /// </summary>
        public DragAlignmentControl()
        {
            InitializeComponent();
        }
    }
}
