using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// The user help pages; its view model is the UserHelpViewModel.
    /// </summary>
    public partial class UserHelpView : UserControl
    {
        public UserHelpView()
        {
            InitializeComponent();
        }
    }
}
