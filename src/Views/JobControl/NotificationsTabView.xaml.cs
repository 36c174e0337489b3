using System.Windows.Controls;

namespace Maps.UI.Views.JobControl
{
    /// <summary>
    /// Interaction logic for NotificationsTabView.xaml
    /// </summary>
    public partial class NotificationsTabView : UserControl
    {
        /// <summary>
        /// The tab's content comes entirely from the XAML that InitializeComponent loads, so it
        /// needs no code beyond this constructor.
        /// </summary>
        public NotificationsTabView()
        {
            InitializeComponent();
        }
    }
}
