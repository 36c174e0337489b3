using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ImageAlignmentControl.xaml
    /// </summary>
    public partial class ImageAlignmentControl
    {
        /// <summary>
        /// Has no code-behind logic; it is defined in XAML.
        /// </summary>
        public ImageAlignmentControl()
        {
            InitializeComponent();
        }
    }
}
