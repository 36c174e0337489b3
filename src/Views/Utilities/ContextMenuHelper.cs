/*
 * Finds context menus attached to tree view items and refreshes the enabled state of menu
 * commands. GetContextMenu searches an item and its descendants depth-first, first through the
 * logical tree and then through the visual tree. RefreshCommandsCanExecute walks every MenuItem of
 * the wrapped menu at any depth and asks IMapsCommand commands to raise CanExecuteChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Maps.Plugins.Interfaces;

namespace Maps.UI.Views.Utilities
{
    public class ContextMenuHelper
    {
        #region Member Variables

        private readonly ContextMenu contextMenu;

        #endregion Member Variables


        #region Constructors Logic

        public ContextMenuHelper(ContextMenu contextMenu)
        {
            this.contextMenu = contextMenu;
        }

        #endregion Constructors Logic


        #region Public Methods

        /// <summary>
        /// Returns the first ContextMenu found, starting with the item itself, or null when neither
        /// tree has one.
        /// </summary>
        public static ContextMenu GetContextMenu(TreeViewItem treeviewItem)
        {
            //
            // We prefer the logical tree for speed as the visual tree has
            // to go way down to find the context menu
            //
            return FindContextMenuInLogicalTree(treeviewItem) ?? FindContextMenuInVisualTree(treeviewItem);
        }

        /// <summary>
        /// Does nothing when the helper was built with a null menu; separators and other entries
        /// that are not MenuItems are skipped.
        /// </summary>
        public void RefreshCommandsCanExecute()
        {
            if (contextMenu != null)
            {
                foreach (object item in contextMenu.Items)
                {
                    MenuItem menuItem = item as MenuItem;

                    if (menuItem != null)
                    {
                        UpdateMenuStateRecursively(menuItem, RaiseCanExecuteChangedOnCommand);
                    }
                }
            }
        }

        #endregion Public Methods


        #region Private Methods

        /// <summary>
        /// Applies the action to the item and then to each descendant MenuItem depth-first;
        /// children that are not MenuItems become null and end that branch.
        /// </summary>
        private void UpdateMenuStateRecursively(MenuItem menuItem, Action<MenuItem> updateAction)
        {
            if (menuItem == null)
            {
                return;
            }

            updateAction(menuItem);

            foreach (object item in menuItem.Items)
            {
                MenuItem menuItemSub = item as MenuItem;

                UpdateMenuStateRecursively(menuItemSub, updateAction);
            }
        }

        /// <summary>
        /// Commands of other types are left alone and are not requeried here.
        /// </summary>
        private void RaiseCanExecuteChangedOnCommand(MenuItem menuItem)
        {
            IMapsCommand command = menuItem.Command as IMapsCommand;
            command?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Searches depth-first in child order, and the element's own ContextMenu wins over any
        /// descendant's. Logical children that are not DependencyObjects, such as plain strings,
        /// are skipped.
        /// </summary>
        private static ContextMenu FindContextMenuInLogicalTree(DependencyObject depObj)
        {
            ContextMenu parentMenu = depObj.GetValue(FrameworkElement.ContextMenuProperty) as ContextMenu;

            if (parentMenu != null)
            {
                return parentMenu;
            }

            foreach (object child in LogicalTreeHelper.GetChildren(depObj))
            {
                DependencyObject childObject = child as DependencyObject;

                if (childObject == null)
                {
                    continue;
                }

                parentMenu = FindContextMenuInLogicalTree(childObject);

                if (parentMenu != null)
                {
                    return parentMenu;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the same search over the visual children by index; it is used when the logical tree
        /// holds no menu.
        /// </summary>
        private static ContextMenu FindContextMenuInVisualTree(DependencyObject depObj)
        {
            ContextMenu parentMenu = depObj.GetValue(FrameworkElement.ContextMenuProperty) as ContextMenu;

            if (parentMenu != null)
            {
                return parentMenu;
            }

            int numChildren = VisualTreeHelper.GetChildrenCount(depObj);

            for (int index = 0; index < numChildren; index++)
            {
                parentMenu = FindContextMenuInVisualTree(VisualTreeHelper.GetChild(depObj, index));

                if (parentMenu != null)
                {
                    return parentMenu;
                }
            }

            return null;
        }

        #endregion Private Methods
    }
}
