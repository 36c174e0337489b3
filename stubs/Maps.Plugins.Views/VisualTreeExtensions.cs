// Stand-in for the plug-in framework's visual tree helpers: the nearest ancestor of a type.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Maps.Plugins.Views
{
    public static class VisualTreeExtensions
    {
        /// <summary>The nearest ancestor (the element itself not included) that is a T, or null.</summary>
        public static T GetVisualAncestor<T>(this DependencyObject element) where T : class
        {
            DependencyObject parent = Parent(element);
            while (parent != null && !(parent is T))
            {
                parent = Parent(parent);
            }
            return parent as T;
        }

        /// <summary>The visual parent, or for content elements (text runs) the logical one.</summary>
        private static DependencyObject Parent(DependencyObject element)
        {
            return element is Visual || element is Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }
    }
}
