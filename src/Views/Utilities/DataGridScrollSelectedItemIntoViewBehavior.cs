/*
 * Attached property that scrolls a DataGrid whenever the value bound to ItemCollection changes: to
 * the selected item if there is one, otherwise to the first item. Elements that are not DataGrids
 * are ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views.Utilities
{
    public static class DataGridScrollSelectedItemIntoViewBehavior
    {
        public static readonly DependencyProperty ItemCollectionProperty =
            DependencyProperty.RegisterAttached("ItemCollection",
                typeof(object),
                typeof(DataGridScrollSelectedItemIntoViewBehavior),
                new PropertyMetadata(null, OnItemCollectionChanged));

        public static void SetItemCollection(DependencyObject source, object value)
        {
            source.SetValue(ItemCollectionProperty, value);
        }

        public static object GetItemCollection(DependencyObject source)
        {
            return source.GetValue(ItemCollectionProperty);
        }

        private static void OnItemCollectionChanged(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            DataGrid dataGrid = dependencyObject as DataGrid;

            if (dataGrid == null)
            {
                return;
            }

            if (dataGrid.SelectedItem != null)
            {
                // Deferred through the dispatcher and preceded by UpdateLayout, so the rows for
                // the new items exist before scrolling.
                dataGrid.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    dataGrid.UpdateLayout();
                    dataGrid.ScrollIntoView(dataGrid.SelectedItem, null);
                }));
            }
            else if(dataGrid.Items.Count > 0)
            {
                // With no selection the grid scrolls at once to the first item; an empty grid is
                // left alone.
                dataGrid.ScrollIntoView(dataGrid.Items[0], null);
            }
        }
    }
}
