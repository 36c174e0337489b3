// Stand-in for the drag-and-drop library's attached behaviour: an item grabbed in a drag source is dragged with WPF's
// drag and drop; over a drop target its handler is asked (DragOver) for the effect and told of the drop (Drop), with
// the item under the mouse and whether the mouse is on its upper quarter, lower quarter or centre.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, IsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, IsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        private static Point dragStart;
        private static DragInfo pendingDrag;

        public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);

        public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);

        public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);

        public static IDropTarget GetDropHandler(UIElement element) => (IDropTarget)element.GetValue(DropHandlerProperty);

        public static void SetDropHandler(UIElement element, IDropTarget value) => element.SetValue(DropHandlerProperty, value);

        private static void IsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove -= DragSource_PreviewMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                element.PreviewMouseMove += DragSource_PreviewMouseMove;
            }
        }

        private static void IsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.AllowDrop = (bool)e.NewValue;
            element.DragOver -= DropTarget_DragOver;
            element.Drop -= DropTarget_Drop;
            if ((bool)e.NewValue)
            {
                element.DragOver += DropTarget_DragOver;
                element.Drop += DropTarget_Drop;
            }
        }

        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement container = ItemContainer(e.OriginalSource as DependencyObject);
            pendingDrag = container == null ? null : new DragInfo { Data = container.DataContext };
            dragStart = e.GetPosition((IInputElement)sender);
        }

        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Vector moved = e.GetPosition((IInputElement)sender) - dragStart;
            if (pendingDrag != null && e.LeftButton == MouseButtonState.Pressed
                && (Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                DragInfo dragInfo = pendingDrag;
                pendingDrag = null;
                System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(DragInfo), dragInfo), DragDropEffects.Move);
            }
        }

        private static void DropTarget_DragOver(object sender, DragEventArgs e)
        {
            DropInfo dropInfo = CreateDropInfo(e);
            IDropTarget handler = GetDropHandler((UIElement)sender);
            if (dropInfo != null && handler != null)
            {
                handler.DragOver(dropInfo);
            }
            e.Effects = dropInfo?.Effects ?? DragDropEffects.None;
            e.Handled = true;
        }

        private static void DropTarget_Drop(object sender, DragEventArgs e)
        {
            DropInfo dropInfo = CreateDropInfo(e);
            IDropTarget handler = GetDropHandler((UIElement)sender);
            if (dropInfo != null && handler != null)
            {
                handler.DragOver(dropInfo);
                if (dropInfo.Effects != DragDropEffects.None)
                {
                    handler.Drop(dropInfo);
                }
            }
            e.Handled = true;
        }

        private static DropInfo CreateDropInfo(DragEventArgs e)
        {
            var dragInfo = e.Data.GetData(typeof(DragInfo)) as DragInfo;
            FrameworkElement container = ItemContainer(e.OriginalSource as DependencyObject);
            if (dragInfo == null || container == null)
            {
                return null;
            }
            // A tree item's height includes its children, so its header decides where the mouse is.
            var header = (container as Control)?.Template?.FindName("PART_Header", container) as FrameworkElement ?? container;
            double y = e.GetPosition(header).Y;
            RelativeInsertPosition position = y < header.ActualHeight / 4 ? RelativeInsertPosition.BeforeTargetItem
                : y > header.ActualHeight * 3 / 4 ? RelativeInsertPosition.AfterTargetItem : RelativeInsertPosition.TargetItemCenter;
            ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(container);
            return new DropInfo(dragInfo, container.DataContext, owner.ItemContainerGenerator.IndexFromContainer(container), position);
        }

        /// <summary>The item container (a tree or list item) the element is part of, or null.</summary>
        private static FrameworkElement ItemContainer(DependencyObject element)
        {
            while (element != null && !(element is FrameworkElement && ItemsControl.ItemsControlFromItemContainer(element) != null))
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return element as FrameworkElement;
        }
    }
}
