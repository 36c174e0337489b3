using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// The "Project Properties" dialog
    /// </summary>
    public partial class ProjectPropertiesView : UserControl
    {
        /// <summary>
        /// Actual parameter-less constructor for this object
        /// </summary>
        public ProjectPropertiesView()
        {
            // The dialog is defined in XAML.
            InitializeComponent();
        }
    }
}
