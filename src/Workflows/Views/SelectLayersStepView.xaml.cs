/*
 * Code-behind for the layer selection view that clears any application-wide cursor override when
 * the pointer leaves the tree view or a mouse button is released over it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Maps.UI.Workflows.Views
{
    /// <summary>
    /// Interaction logic for SelectLayersStepView.xaml
    /// </summary>
    public partial class SelectLayersStepView : UserControl
    {
        public SelectLayersStepView()
        {
            InitializeComponent();
        }

        private void TreeViewControl_MouseLeave(object sender, MouseEventArgs e)
        {
            ResetMouseToDefault();
        }

        private void TreeViewControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ResetMouseToDefault();
        }

        private void ResetMouseToDefault()
        {
            // Null removes the override, so each element shows its own cursor again.
            Mouse.OverrideCursor = null;
        }
    }
}
