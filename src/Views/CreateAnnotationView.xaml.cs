using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for CreateAnnotationView.xaml
    /// </summary>
    public partial class CreateAnnotationView : UserControl
    {
        /// <summary>
        /// All behaviour is in XAML and bindings.
        /// </summary>
        public CreateAnnotationView()
        {
            InitializeComponent();
        }
    }
}
