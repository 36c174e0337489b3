using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for FineAlignmentControl.xaml
    /// </summary>
    public partial class FineAlignmentControl : UserControl
    {
        /// <summary>
        /// Creates the view; its layout and bindings are defined in the XAML.
        /// </summary>
        public FineAlignmentControl()
        {
            this.InitializeComponent();
        }
    }
}
