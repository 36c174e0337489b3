using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// The "open project" dialog
    /// </summary>
    public partial class OpenProjectView
    {
        public OpenProjectView()
        {
            // The dialog is built entirely in XAML.
            InitializeComponent();
        }        
    }
}
