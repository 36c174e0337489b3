using System.Windows.Controls;

namespace Maps.UI.Views.JobControl
{
    /// <summary>
    /// The job queues, the processing, the current layer's background tasks and the notifications,
    /// one tab each; its data context is the main window's view model.
    /// </summary>
    public partial class JobControlView : UserControl
    {
        public JobControlView()
        {
            InitializeComponent();
        }
    }
}
