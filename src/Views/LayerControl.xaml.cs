/*
 * Code-behind for the layer tree. It exposes the tree and the hover and popup state as dependency
 * properties for bindings, and turns mouse and menu events on tree items into view-model updates
 * and command calls. Hovering an item sets HitLayer. Hovering a tasks control loads that layer's
 * JobTasksViewModel into the popup state and opens the popup only if one exists. Double-clicks and
 * tasks-control clicks run commands taken from the item's Tag or data context. Once a DataContext
 * is set, the control subscribes to the event aggregator, and UpdateLayerTreeLayout messages then
 * force a layout pass on the tree.
 */
using System.CodeDom;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Maps.Common;
using Maps.Common.EventAggregatorTypes;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Plugins.Data.Headers;
using Maps.Plugins.Data.Layers;
using Maps.Plugins.Data.Serializable;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels.Messaging;
using Maps.Plugins.Views;
using Maps.Plugins.Views.Controls;
using Maps.UI.ViewModels;
using Maps.UI.ViewModels.JobControlViewModels;
using Maps.UI.ViewModels.LayerControlViewModels;
using Maps.UI.Views.Controls;
using Maps.UI.Views.Utilities;
using UnifiedUI.Controls;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using Grid = System.Windows.Controls.Grid;
using MenuItem = System.Windows.Controls.MenuItem;
using Mouse = System.Windows.Input.Mouse;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using ToolTip = System.Windows.Controls.ToolTip;

namespace Maps.UI.Views
{
    public sealed partial class LayerControl : UserControl, IHandle<UpdateLayerTreeLayout>
    {
        /// <summary>
        /// Holds the XAML tree named treeViewLayers, assigned in the constructor so outside
        /// bindings can reach it through this control.
        /// </summary>
        public static readonly DependencyProperty LayerTreeViewProperty =
            DependencyProperty.Register("LayerTreeView", typeof (MultiSelectTreeView), typeof (LayerControl));
        /// <summary>
        /// Defaults to true when nothing sets or binds it.
        /// </summary>
        public static readonly DependencyProperty IsProjectExpandedProperty =
            DependencyProperty.Register("IsProjectExpanded",typeof(bool),typeof(LayerControl), new PropertyMetadata(true));
        /// <summary>
        /// Holds the view model of the tree item under the pointer, or null after the pointer
        /// leaves an item.
        /// </summary>
        public static DependencyProperty HitLayerProperty =
            DependencyProperty.Register("HitLayer", typeof(ViewModelBase), typeof(LayerControl));
        public static readonly DependencyProperty PopupOpenProperty = 
                             DependencyProperty.Register("PopupOpen", typeof(bool), typeof(LayerControl), new UIPropertyMetadata(false));
        /// <summary>
        /// Holds the tasks shown in the popup while the pointer is over a tasks control, and null
        /// otherwise.
        /// </summary>
        public static readonly DependencyProperty PopupJobTasksViewModelProperty =
                        DependencyProperty.Register("PopupJobTasksViewModel", typeof(JobTasksViewModel), typeof(LayerControl), new UIPropertyMetadata(null));
        public static readonly DependencyProperty RequestTasksControlCommandProperty =
                        DependencyProperty.Register("RequestTasksControlCommand", typeof(IMapsCommand), typeof(LayerControl), new UIPropertyMetadata(null));

        public LayerControl()
        {
            InitializeComponent();
            LayerTreeView = treeViewLayers;
        }

        public MultiSelectTreeView LayerTreeView
        {
            get { return (MultiSelectTreeView)GetValue(LayerTreeViewProperty); }

            set { SetValue(LayerTreeViewProperty, value); }
        }

        public bool IsProjectExpanded
        {
            get { return (bool) GetValue(IsProjectExpandedProperty); }
            set { SetValue(IsProjectExpandedProperty, value); }
        }

        private void TreeViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
            var treeviewItem = e.OriginalSource as TreeViewItem;
            if (treeviewItem != null)
            {
                // Only a TreeViewItem source updates HitLayer; any other source leaves the
                // previous value in place.
                HitLayer = treeviewItem.DataContext as ViewModelBase;
            }
        }

        private void TreeViewItem_MouseLeave(object sender, MouseEventArgs e)
        {
            // HitLayer is cleared even when the sender is not a TreeViewItem. For a layer item,
            // all three mouse-position flags are also reset, so no hover state remains after the
            // pointer leaves.
            HitLayer = null;
            var treeviewItem = sender as TreeViewItem;
            if (treeviewItem != null)
            {
                var layer = treeviewItem.DataContext as LayerViewModelBase;
                if (layer != null)
                {
                    layer.MouseOverTopHalf = false;
                    layer.MouseOverBottomHalf = false;
                    layer.MouseOverMiddle = false;
                }
            }
        }

        public ViewModelBase HitLayer
        {
            get { return (ViewModelBase)GetValue(HitLayerProperty); }
            set {SetValue(HitLayerProperty, value);}
        }

        private void TreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Check the OriginalSource before doing anything, because there could be other controls within
            // the tree items that we may need to ignore the double-click event on
            Control originalSource = VisualTreeExtensions.GetVisualAncestor<Control>((DependencyObject) e.OriginalSource);
            // Requiring the nearest Control ancestor to share the sender's DataContext skips
            // double-clicks that start inside a nested child item, since that item has its own
            // DataContext. The command comes from the item's Tag and always runs with a null
            // parameter.
            if (!(originalSource is CheckBox) && (originalSource.DataContext == ((Control) sender).DataContext))
            {
                var cmd = ((Control) sender).Tag as ICommand;
                if (cmd != null)
                {
                    e.Handled = true;
                    cmd.Execute(null);
                }
            }
        }

        private void ContextMenu_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The refresh runs only on the false-to-true change of IsVisible, that is, when the
            // menu appears. It does not run when the menu hides.
            if ("IsVisible".Equals(e.Property.Name))
            {
                if (e.NewValue is bool && e.OldValue is bool &&
                    (bool)e.NewValue && !(bool)e.OldValue)
                {
                    try
                    {

                        // Dynamic binding accepts any DataContext that has a CurrentLayer with a
                        // Refresh method. A missing member, or a null DataContext or CurrentLayer,
                        // raises a binder exception that is logged and not rethrown.
                        dynamic viewModel = DataContext;
                        var ctx = viewModel.CurrentLayer;
                        ctx.Refresh();
                    }
                    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException ex)
                    {
                        Log.Error("Exception thrown while updating menu item", ex);
                    }
                }
            }
        }

        public bool PopupOpen
        {
            get { return (bool)GetValue(PopupOpenProperty); }
            set { SetValue(PopupOpenProperty, value); }
        }
        
        /// <summary>
        /// Private wrapper over a public dependency property, so XAML bindings can still read the
        /// popup content through the property.
        /// </summary>
        private JobTasksViewModel PopupJobTasksViewModel
        {
            get { return GetValue(PopupJobTasksViewModelProperty) as JobTasksViewModel; }
            set { SetValue(PopupJobTasksViewModelProperty, value);}
        }

        public IMapsCommand RequestTasksControlCommand
        {
            get { return (IMapsCommand)GetValue(RequestTasksControlCommandProperty); }
            set { SetValue(RequestTasksControlCommandProperty, value); }
        }

        private void TreeViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Re-queries CanExecute on the item's context menu commands before the menu shows, so
            // each entry's enabled state matches the current state.
            var helper = new ContextMenuHelper(
                ContextMenuHelper.GetContextMenu(sender as TreeViewItem));
            helper.RefreshCommandsCanExecute();
        }

        void TreeViewControl_MouseLeave(object sender, MouseEventArgs e)
        {
            ResetMouseToDefault();
        }

        void TreeViewControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ResetMouseToDefault();
        }

        /// <summary>
        /// Clearing the application-wide override cursor when the pointer leaves the tree or a
        /// button is released lets each element's own Cursor apply again.
        /// </summary>
        private void ResetMouseToDefault()
        {
            Mouse.OverrideCursor = null;
        }

        private void TasksControlMouseEnter(object sender, MouseEventArgs e)
        {
            var layerViewModel = ((FrameworkElement)sender).DataContext as LayerViewModelBase;
            if (layerViewModel != null)
            {
                PopupJobTasksViewModel = layerViewModel.JobTasksViewModel;
                // The popup opens only if the layer has tasks, so a layer without them closes it
                // instead of showing the previous layer's list. A sender that is not a layer
                // leaves both values unchanged.
                PopupOpen = (PopupJobTasksViewModel != null);
            }
            // Marking the event handled keeps the hover from reaching other handlers up the tree.
            e.Handled = true;
        }

        private void TasksControlMouseLeave(object sender, MouseEventArgs e)
        {
            PopupJobTasksViewModel = null;
            PopupOpen = false;
            e.Handled = true;
        }

        private void TasksControlMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var control = MultiSelectTreeView.VisualUpwardSearch<MultiSelectTreeView>(sender as DependencyObject, true);
            if (control != null)
            {
                // The same event args are raised again on the enclosing tree, so the tree's own
                // mouse-up handling still runs even though this handler marks the event handled.
                // The command is looked up by name on the sender's data context and runs only if
                // CanExecute allows it.
                control.RaiseEvent(e);
                // Execute command on data context of the treeviewitem
                var command = MvvmHelper.TryGetCommandOfDataContext((FrameworkElement)sender, "RequestTasksControlCommand");
                if ((command!=null) && command.CanExecute(null))
                {
                    command.Execute(null);
                }
            }
            // The event is marked handled even when no enclosing MultiSelectTreeView is found and
            // nothing runs.
            e.Handled = true;
        }


        void IHandle<UpdateLayerTreeLayout>.Handle(UpdateLayerTreeLayout message)
        {
            // Forces an immediate layout pass on the tree when another part of the program
            // publishes this message.
            treeViewLayers.UpdateLayout();
        }

        private void LayerControl_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Subscribing here, not in the constructor, means messages reach this control only
            // after it first gets a DataContext. The subscription is repeated on every later
            // DataContext change.
            MapsServices.GetService<IEventAggregator>().Subscribe(this);
        }

        private void ButtonMenu_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                // PlacementTarget is set before the menu opens, so the menu is positioned against
                // the button that was clicked.
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;   
            }
        }

    }
}
