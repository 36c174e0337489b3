using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for GroupEditControl.xaml
    /// </summary>
    public partial class GroupEditControl
    {
        /// <summary>
        /// Has no code-behind logic; everything is declared in XAML.
        /// </summary>
        public GroupEditControl()
        {
            InitializeComponent();
        }
    }
}
