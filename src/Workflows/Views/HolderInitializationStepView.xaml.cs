/*
 * Code-behind for the holder initialization view, which only loads its markup-defined layout and
 * adds no logic.
 */
using System.Windows.Controls;

namespace Maps.UI.Workflows.Views
{
    /// <summary>
    /// Interaction logic for HolderInitializationStepView.xaml
    /// </summary>
    public partial class HolderInitializationStepView : UserControl
    {
        public HolderInitializationStepView()
        {
            InitializeComponent();
        }
    }
}
