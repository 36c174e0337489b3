using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for AlignmentQuestionView.xaml
    /// </summary>
    public partial class AlignmentQuestionView : UserControl
    {
        /// <summary>
        /// Holds no logic of its own beyond loading its XAML.
        /// </summary>
        public AlignmentQuestionView()
        {
            InitializeComponent();
        }
    }
}
