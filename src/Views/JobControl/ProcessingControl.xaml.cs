using System.Windows.Controls;

namespace Maps.UI.Views.JobControl
{
    /// <summary>
    /// Interaction logic for ProcessingControl.xaml
    /// </summary>
    public partial class ProcessingControl : UserControl
    {
        /// <summary>
        /// The layout and bindings are defined in the XAML that InitializeComponent loads.
        /// </summary>
        public ProcessingControl()
        {
            InitializeComponent();
        }
    }
}
