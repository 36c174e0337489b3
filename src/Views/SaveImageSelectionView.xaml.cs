using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for SaveImageSelectionView.xaml
    /// </summary>
    public partial class SaveImageSelectionView
    {
        public SaveImageSelectionView()
        {
            // The image type choice is bound in the XAML.
            InitializeComponent();
        }
    }
}
