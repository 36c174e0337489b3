using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for DuplicateProjectView.xaml
    /// </summary>
    public partial class DuplicateProjectView : UserControl
    {
        /// <summary>
        /// Creates the view; its content and bindings come from the XAML loaded by
        /// InitializeComponent.
        /// </summary>
        public DuplicateProjectView()
        {
            InitializeComponent();
        }
    }
}
