/*
 * Picks a tree item style by view-model type. Layers, channel definition lines and channel group
 * definition lines each get their own style property, set in XAML. The checks run in order, so a
 * type matching several checks gets the first.
 */
using System.Windows;
using System.Windows.Controls;
using Maps.UI.ViewModels.LayerControlViewModels;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    public class LayerControlTreeItemStyleSelector : StyleSelector
    {
        public Style LayerItemStyle { get; set; }
        public Style ChannelItemStyle { get; set; }
        public Style ChannelGroupItemStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is LayerViewModelBase)
            {
                return LayerItemStyle;
            }

            if (item is ChannelDefinitionLineViewModel)
            {
                return ChannelItemStyle;
            }

            if (item is ChannelGroupDefinitionLineViewModel)
            {
                return ChannelGroupItemStyle;
            }

            // Any other item gets no style from this selector.
            return null;
        }
    }
}
