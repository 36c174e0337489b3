using System.Windows.Controls;

namespace Maps.UI.Views.JobControl
{
    /// <summary>
    /// Interaction logic for JobQueueTabView.xaml
    /// </summary>
    public partial class JobQueueTabView : UserControl
    {
        /// <summary>
        /// The layout and bindings for this tab are defined in the XAML that InitializeComponent
        /// loads.
        /// </summary>
        public JobQueueTabView()
        {
            InitializeComponent();
        }
    }
}
