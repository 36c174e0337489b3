/*
 * Picks the data template for a multi-channel item. A MultiChannelContentHolder that wraps a
 * ChannelCorrelationViewModel gets ChannelDataTemplate, one that wraps a ChannelGroupViewModel
 * gets ChannelGroupDataTemplate, and any other item gets DefaultDataTemplate.
 */
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    using Maps.UI.ViewModels;

    public class MultiChannelItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // FindResource searches upward from the container, so all three template keys must be
            // defined in the container's ancestors or in application resources.
            var holder = container as FrameworkElement;

            // if this is an nested type we want a solid template
            var contentHolder = item as MultiChannelContentHolder;
            if (contentHolder != null)
            {
                if (contentHolder.Content is ChannelCorrelationViewModel)
                {
                    return holder.FindResource("ChannelDataTemplate") as DataTemplate;
                } 

                if (contentHolder.Content is ChannelGroupViewModel)
                {
                    return holder.FindResource("ChannelGroupDataTemplate") as DataTemplate;
                }
            }

            return holder.FindResource("DefaultDataTemplate") as DataTemplate;
        }
    }
}
