using System.Windows;

namespace Maps.UI.Views
{
    /// <summary>
    /// The end user licence agreement, shown at the start until the current version's is accepted.
    /// </summary>
    public partial class EulaView : Window
    {
        public EulaView()
        {
            InitializeComponent();
        }
    }
}
