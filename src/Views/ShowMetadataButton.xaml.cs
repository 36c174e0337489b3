using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ShowMetadataButton.xaml
    /// </summary>
    public partial class ShowMetadataButton
    {
        public ShowMetadataButton()
        {
            // The button is defined entirely in XAML.
            InitializeComponent();
        }        
    }
}
