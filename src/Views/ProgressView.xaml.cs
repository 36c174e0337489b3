/*
 * Code-behind that only builds the progress view from its XAML.
 */
using System.Windows.Controls;

namespace Maps.UI.Views
{
    public partial class ProgressView
    {
        public ProgressView()
        {
            InitializeComponent();
        }
    }
}
