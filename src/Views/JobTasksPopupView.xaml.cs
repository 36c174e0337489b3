using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for JobTasksPopupView.xaml
    /// </summary>
    public partial class JobTasksPopupView : UserControl
    {
        public JobTasksPopupView()
        {
            // No code-behind logic; the popup content is built from its markup.
            InitializeComponent();
        }
    }
}
