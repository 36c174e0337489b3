/*
 * Code-behind for the holder alignment view, which only loads its markup-defined layout and adds
 * no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Workflows.Views
{
    /// <summary>
    /// Interaction logic for HolderAlignmentStepView.xaml
    /// </summary>
    public partial class HolderAlignmentStepView : UserControl
    {
        public HolderAlignmentStepView()
        {
            InitializeComponent();
        }
    }
}
