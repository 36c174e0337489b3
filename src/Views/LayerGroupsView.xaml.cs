/*
 * Code-behind for a layer tree view that copies the tree's newly selected item into the
 * LayerGroupsViewModel's SelectedItem, or null when that item is of another type.
 */
using System.Windows.Controls;

namespace Maps.UI.Views
{
    using Maps.UI.ViewModels;

    public partial class LayerGroupsView : UserControl
    {
        public LayerGroupsView()
        {
            this.InitializeComponent();
        }

        private void treeViewLayers_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            (this.DataContext as LayerGroupsViewModel).SelectedItem = e.NewValue as LayerGroupsViewModelItem;
        }
    }
}
