/*
 * Extends the WPF TreeView so that a click, a right-click or an Up/Down key replaces the
 * selection. The new selection is one item or, with Shift held, the run of visible items between a
 * remembered anchor and the target. Every selection is stored in SelectedItems as a new list and
 * then handed, with the Ctrl, Shift and context-menu flags, to ItemSelectedCommand, so the bound
 * command decides what the selection finally means. The anchor lives in shiftSelectionRoot; each
 * plain selection resets it, and so does any change to CurrentSelectedItem. Both the tree and its
 * item containers swallow bring-into-view requests, so selecting never scrolls the view on its
 * own.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Maps.Plugins.Interfaces;
using Maps.UI.ViewModels.LayerSelection;
using Maps.Plugins.Views;

namespace Maps.UI.Views.Controls
{
    public class MultiSelectTreeView : TreeView
    {
        /// <summary>
        /// Right-click listens on the tunnelling preview event, so the tree sees it even when an
        /// element inside an item handles the bubbling one; the left button and keys use their own
        /// handlers below.
        /// </summary>
        public MultiSelectTreeView()
        {
            this.PreviewMouseRightButtonUp += new MouseButtonEventHandler(MultiSelectTreeView_PreviewMouseRightButtonUp);
            this.MouseLeftButtonUp += new MouseButtonEventHandler(MultiSelectTreeView_MouseLeftButtonUp);
            this.PreviewKeyDown += new KeyEventHandler(MultiSelectTreeView_PreviewKeyDown);
            this.RequestBringIntoView += MultiSelectTreeView_RequestBringIntoView;
        }

        /// <summary>
        /// Each selection stores a fresh list rather than editing the previous one, so a binding on
        /// this property sees a changed value every time.
        /// </summary>
        public static readonly DependencyProperty SelectedItems_Property =
            DependencyProperty.Register("SelectedItems",
                typeof(List<object>), typeof(MultiSelectTreeView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None));

        public List<object> SelectedItems
        {
            get
            {
                return (List<object>)GetValue(SelectedItems_Property);
            }
            set
            {
                SetValue(SelectedItems_Property, value);
            }
        }

        public static readonly DependencyProperty ItemSelectedCommandProperty =
            DependencyProperty.Register("ItemSelectedCommand", typeof(IMapsCommand),
            typeof(MultiSelectTreeView), new UIPropertyMetadata(null));

        public IMapsCommand ItemSelectedCommand
        {
            get
            {
                return (IMapsCommand)GetValue(ItemSelectedCommandProperty);
            }
            set
            {
                SetValue(ItemSelectedCommandProperty, value);
            }
        }

        /// <summary>
        /// Nothing in this control writes this property, yet Up/Down and Left/Right all start from
        /// it, so keyboard navigation has no starting point until a binding or caller supplies the
        /// current item.
        /// </summary>
        public static readonly DependencyProperty CurrentSelectedItem_Property =
            DependencyProperty.Register("CurrentSelectedItem",
                typeof(object), typeof(MultiSelectTreeView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None, CurrentSelectedItemCallBack));

        public object CurrentSelectedItem
        {
            get
            {
                return GetValue(CurrentSelectedItem_Property);
            }
            set
            {
                SetValue(CurrentSelectedItem_Property, value);
            }
        }

        #region Event Handlers

        /// <summary>
        /// Any change to CurrentSelectedItem, including a change to null, becomes the new Shift
        /// anchor; a null anchor makes FindRange start from the first visible item.
        /// </summary>
        public static void CurrentSelectedItemCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MultiSelectTreeView).shiftSelectionRoot = e.NewValue;
        }

        private void MultiSelectTreeView_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Passing contextMenu as true lets the command tell a right-click selection from a
            // left-click one.
            SelectTreeViewItem(e, CtrlPressed, ShiftPressed, true);
        }

        /// <summary>
        /// Handling the request stops the tree from scrolling to an element that gains focus or
        /// selection.
        /// </summary>
        void MultiSelectTreeView_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        private void SelectTreeViewItem(MouseButtonEventArgs e, bool ctrlPressed,
  bool shiftPressed, bool contextMenu)
        {
            // The click usually lands on a text block or border inside the item, so the search
            // walks up from the original source to the enclosing TreeViewItem; a click on empty
            // tree space finds none and changes nothing.
            TreeViewItem treeViewItem = VisualUpwardSearch<TreeViewItem>
                (e.OriginalSource as DependencyObject);


            // The item's DataContext, not its container, is what gets selected, so every list and
            // comparison here works on data objects.
            if (treeViewItem != null)
                SelectItem(treeViewItem.DataContext, ctrlPressed, shiftPressed, false, true, contextMenu);
        }

        private void MultiSelectTreeView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectTreeViewItem(e, CtrlPressed, ShiftPressed, false);
        }

        private void MultiSelectTreeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Navigation follows visible order, so items under collapsed branches are skipped;
                // the current item is found by reference equality.
                List<object> items = GetAllVisualItems(this);

                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] == CurrentSelectedItem)
                    {
                        // At the first or last visible item the key is still consumed, but the
                        // selection stays where it is.
                        if (e.Key == Key.Up && i > 0)
                        {
                            SelectItem(items[i - 1], CtrlPressed, ShiftPressed, false);
                        }
                        else if (e.Key == Key.Down && i < items.Count - 1)
                        {
                            SelectItem(items[i + 1], CtrlPressed, ShiftPressed, false);
                        }
                        break;
                    }
                }

                // Marking the key handled keeps the base TreeView from also moving its own focus
                // and selection.
                e.Handled = true;
            }


            if (e.Key == Key.Left)
            {
                // Left and Right only collapse or expand the current item's container; they never
                // move the selection to a parent or child.
                TreeViewItem treeViewItem = FindTreeViewItem(this, CurrentSelectedItem);
                if (treeViewItem != null)
                {
                    treeViewItem.IsExpanded = false;
                }
                e.Handled = true;
            }

            if (e.Key == Key.Right)
            {
                TreeViewItem treeViewItem = FindTreeViewItem(this, CurrentSelectedItem);
                if (treeViewItem != null)
                {
                    treeViewItem.IsExpanded = true;
                }
                e.Handled = true;
            }
        }
        #endregion
        #region Selection Methods

        /// <summary>
        /// With rangeMode the anchor is left alone, so repeated Shift-clicks all extend from the
        /// same starting item; otherwise the target alone becomes the selection and the new anchor.
        /// addMode and removeDouble do not shape the list here; they only travel to the command
        /// inside ItemSelectArgs.
        /// </summary>
        private void SelectItem(object item, bool addMode, bool rangeMode,
            bool removeDouble, bool ifNeeded = false, bool contextMenu = false)
        {
            List<object> selectedItems;

            if (rangeMode)
            {
                selectedItems = FindRange(shiftSelectionRoot, item);
                // A null range means the anchor is not among the visible items, for example after
                // its parent was collapsed; SelectedItems and the command are then left untouched.
                if (selectedItems == null)
                    return;
            }
            else
            {
                selectedItems = new List<object>() { item };
                shiftSelectionRoot = item;
            }

            this.SetValue(SelectedItems_Property, selectedItems);

            IMapsCommand itemSelectedCommand = ItemSelectedCommand;
            // CanExecute is asked with null rather than the arguments, so its answer cannot depend
            // on which items were picked.
            if (itemSelectedCommand != null && itemSelectedCommand.CanExecute(null))
            {
                ItemSelectArgs arg = new ItemSelectArgs(selectedItems, true, addMode, rangeMode, removeDouble, contextMenu);
                itemSelectedCommand.Execute(arg);
            }
        }

        /// <summary>
        /// Returns the visible items from the anchor to the target inclusive, starting at the
        /// anchor. With visible items A, B, C, D, anchor C and target A, the indices are 2 and 0,
        /// the descending loop runs and the result is C, B, A; with target D it is C, D.
        /// </summary>
        private List<object> FindRange(object startItem, object endItem)
        {
            List<object> items = GetAllVisualItems(this);
            List<object> selectedItems = new List<object>();

            int nStartIndex = 0;
            int nEndIndex = 0;

            // A null anchor counts as index 0, the top visible item; an anchor that is set but not
            // visible aborts with null. A null target likewise stays at index 0.
            if (startItem != null)
            {
                nStartIndex = items.FindIndex((item) => { return item == startItem; });
                if (nStartIndex < 0)
                    return null;
            }

            if (endItem != null)
                nEndIndex = items.FindIndex((item) => { return item == endItem; });

            if (nStartIndex > nEndIndex)
            {
                for (int i = nStartIndex; i >= nEndIndex; i--)
                {
                    object item = items[i];
                    selectedItems.Add(item);
                }
            }
            else
            {
                for (int i = nStartIndex; i <= nEndIndex; i++)
                {
                    object item = items[i];
                    selectedItems.Add(item);
                }
            }

            return selectedItems;
        }

        #endregion

        /// <summary>
        /// Reads the live keyboard state rather than event modifiers, so the same check serves both
        /// mouse and key handlers.
        /// </summary>
        bool CtrlPressed
        {
            get
            {
                return Keyboard.IsKeyDown(Key.LeftCtrl) ||
                Keyboard.IsKeyDown(Key.RightCtrl);
            }
        }

        bool ShiftPressed
        {
            get
            {
                return Keyboard.IsKeyDown(Key.LeftShift) ||
                Keyboard.IsKeyDown(Key.RightShift);
            }
        }

        /// <summary>
        /// Written by plain selections and by the CurrentSelectedItem callback; read only by
        /// FindRange through SelectItem.
        /// </summary>
        private object shiftSelectionRoot;

        /// <summary>
        /// With inclusive true the starting element itself can be the match; otherwise the search
        /// starts at its ancestors through the GetVisualAncestor extension.
        /// </summary>
        public static T VisualUpwardSearch<T>(DependencyObject root, bool inclusive = true) where T : class
        {
            if (inclusive && root is T)
                return root as T;
            else
                return root.GetVisualAncestor<T>();
        }


        #region Tree Search Utils

        /// <summary>
        /// Depth-first walk that lists each TreeViewItem's DataContext before its descendants,
        /// which gives top-to-bottom display order. For an expanded root A with children B and C,
        /// where B is collapsed over child D, the result is A, B, C.
        /// </summary>
        private List<object> GetAllVisualItems(DependencyObject root)
        {
            List<object> items = new List<object>();

            int count = VisualTreeHelper.GetChildrenCount(root);

            if (root is TreeViewItem)
            {
                TreeViewItem item = root as TreeViewItem;
                items.Add(item.DataContext);

                // if it's collapsed the children become invisible      
                if (!item.IsExpanded)
                    return items;
            }

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                items.AddRange(GetAllVisualItems(child));
            }

            return items;
        }

        /// <summary>
        /// Depth-first search for the first TreeViewItem whose DataContext is the same object as
        /// itemContext, or null; unlike GetAllVisualItems it also descends into collapsed items.
        /// </summary>
        private TreeViewItem FindTreeViewItem(DependencyObject root, object itemContext)
        {
            if (root is TreeViewItem)
            {
                TreeViewItem s = root as TreeViewItem;
                if (s.DataContext == itemContext)
                    return s;
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                TreeViewItem item = FindTreeViewItem(VisualTreeHelper.GetChild(root, i), itemContext);
                if (item != null)
                    return item;
            }

            return null;
        }
        #endregion

        /// <summary>
        /// The top level uses NoScrollTreeViewItem, and that class uses itself for nested levels,
        /// so containers at every depth swallow bring-into-view requests.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new NoScrollTreeViewItem();
        }
    }

    public class NoScrollTreeViewItem : TreeViewItem
    {
        public NoScrollTreeViewItem()
        {
            this.RequestBringIntoView += (sender, e) =>
            {
                e.Handled = true;
            };
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new NoScrollTreeViewItem();
        }
    }
}
