/*
 * Code-behind for a z-stack browser view. It lays out the view model's image stacks in a main view
 * that can be panned and zoomed, drives plane stepping and a floating depth box on the planeIndex
 * slider, and builds selector tabs from plugin controls. A size change picks up the view model,
 * recomputes the fit zoom and repositions the images. Drags, and wheel events from a global mouse
 * hook, change the shared zoom and offset fields, which RefreshImages turns into pixel bounds.
 * Tabs for the tile layer are rebuilt when the service reports a layer change, and plugin tab
 * contents are merged into tabs by header once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using PointF = System.Drawing.PointF;
using SizeF = System.Drawing.SizeF;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Maps.UI.ViewModels;
using Maps.UI.Views.Utilities;
using Maps.Common.Services;
using System.Windows.Threading;
using Maps.Common.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.Controls;
using Rendario.Types;
using UnifiedUI.Controls;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Adapters;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using System.Windows.Controls.Primitives;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ZStackBrowserView.xaml
    /// </summary>
    public partial class ZStackBrowserView : UserControl, IAppendable<IZStackBrowserTabContent>
    {
        #region Properties
        /// <summary>
        /// Executed by the wheel handler when the pointer is outside the main view and above the
        /// mini viewer label, on a positive wheel delta; a null command is skipped.
        /// </summary>
        public ICommand StepPlaneUpCommand
        {
            get { return (ICommand)GetValue(StepPlaneUpCommandProperty); }
            set { SetValue(StepPlaneUpCommandProperty, value); }
        }
        public static readonly DependencyProperty StepPlaneUpCommandProperty = DependencyProperty.Register("StepPlaneUpCommand", typeof(ICommand), typeof(ZStackBrowserView), new UIPropertyMetadata(null));

        /// <summary>
        /// Counterpart of StepPlaneUpCommand, executed for a zero or negative wheel delta in the
        /// same area.
        /// </summary>
        public ICommand StepPlaneDownCommand
        {
            get { return (ICommand)GetValue(StepPlaneDownCommandProperty); }
            set { SetValue(StepPlaneDownCommandProperty, value); }
        }
        public static readonly DependencyProperty StepPlaneDownCommandProperty = DependencyProperty.Register("StepPlaneDownCommand", typeof(ICommand), typeof(ZStackBrowserView), new UIPropertyMetadata(null));

        #endregion  
        #region Constructor
        /// <summary>
        /// Wires pointer, size and visibility handlers to mainViewWrapper. The wheel comes from the
        /// process-wide MouseHookSingleton and not from WPF routing, so MouseHook_MouseWheel
        /// filters on visibility and pointer position itself.
        /// </summary>
        public ZStackBrowserView()
        {
            this.InitializeComponent();

            this.Loaded += ZStackBrowserView_Loaded;
            mainViewWrapper.SizeChanged += mainView_SizeChanged;
            mainViewWrapper.PreviewMouseLeftButtonDown += mainView_MouseLeftDown;
            mainViewWrapper.PreviewMouseLeftButtonUp += mainView_MouseLeftUp;
            mainViewWrapper.MouseMove += mainView_MouseMove;
            IsVisibleChanged += ZStackBrowserView_IsVisibleChanged;

            MouseHookSingleton.MouseHook.MouseWheel += MouseHook_MouseWheel;
            sliderFullRangeSupport = new SliderFullRangeSupport();

            this.DataContextChanged += ZStackBrowserView_DataContextChanged;
        }


        /// <summary>
        /// Moves the PropertyChanged subscription from the old data context to the new one, so only
        /// the current context can recolor the thumb.
        /// </summary>
        private void ZStackBrowserView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is INotifyPropertyChanged dataContext)
            {
                dataContext.PropertyChanged += Datacontext_PropertyChanged;
            }
            if (e.OldValue is INotifyPropertyChanged oldDataContext)
            {
                oldDataContext.PropertyChanged -= Datacontext_PropertyChanged;
            }
        }

        /// <summary>
        /// Only ZIndex and PlaneStatus changes matter, and only when the sender is a
        /// ZStackBrowserViewModel. The recolor is queued with BeginInvoke so it runs on the UI
        /// thread.
        /// </summary>
        private void Datacontext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ZStackBrowserViewModel viewModel = sender as ZStackBrowserViewModel;
            if (viewModel != null && (e.PropertyName == "ZIndex" || e.PropertyName == "PlaneStatus"))
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateThumbColor(viewModel.PlaneStatus);
                }));
            }
        }

        /// <summary>
        /// Lazy depth-first walk of the visual tree: each matching child is yielded before its own
        /// descendants. A caller using FirstOrDefault therefore stops at the first match in that
        /// order.
        /// </summary>
        private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        Border thumb = null;
        Brush defaultThumbColor = null;
        private void UpdateThumbColor(PlaneStatus planeStatus)
        {
            // The thumb is taken to be the first Border under planeIndex whose Width matches 14
            // under DoubleEqualsWithPrecision. It is searched again on every call, so a
            // re-templated slider is found anew.
            thumb = this.FindVisualChildren<Border>(planeIndex).FirstOrDefault(b => Maps.Common.Types.Decimal.DoubleEqualsWithPrecision(14d, b.Width, 9));
            // The thumb's background is captured once, the first time a thumb is found, and
            // restored for GoodPlane and any unlisted status.
            if (defaultThumbColor == null && thumb != null)
                defaultThumbColor = thumb.Background;

            if (thumb != null)
                switch (planeStatus)
                {
                    case PlaneStatus.BadPlane:
                        thumb.Background = Brushes.Green;
                        break;
                    case PlaneStatus.MissingPlane:
                        thumb.Background = Brushes.Blue;
                        break;
                    case PlaneStatus.ExtraPlane:
                        thumb.Background = Brushes.Black;
                        break;
                    case PlaneStatus.GoodPlane:
                    default:
                        thumb.Background = defaultThumbColor;
                        break;
                }
        }
        #endregion
        #region Eventhandlers

        /// <summary>
        /// On becoming visible, refreshes the depth box and forces the floating text block's
        /// binding to re-read its source, since they may have gone stale while hidden.
        /// </summary>
        private void ZStackBrowserView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                UpdateCurrentFocusPlaneTextBlock();
                if (floatingTextBlock != null)
                {
                    floatingTextBlock.GetBindingExpression(TextBlock.TextProperty).UpdateTarget();
                }
            }
        }

        private void ZStackBrowserView_Loaded(object sender, RoutedEventArgs e)
        {

            // The floating panel and text box come from the FineSlider template, so this needs the
            // slider's template to be applied by the time Loaded fires.
            floatingPanel = GetSliderStackPanel();
            // Loaded comes again when the view is loaded anew: the border an earlier Loaded put in
            // is taken out first, whether the resource gives the same border or a new one.
            if (floatingTextBlock?.Parent is Border previousBorder && previousBorder.Parent is Panel previousPanel)
            {
                previousPanel.Children.Remove(previousBorder);
            }
            // The FloatingBorder resource is put into the slider's floating panel, and its inner
            // TextBlock is kept as floatingTextBlock.
            Border floatingBorder = this.FindResource("FloatingBorder") as Border;
            floatingTextBlock = floatingBorder.Child as TextBlock;
            floatingTextBox = GetSliderTextBox();
            floatingPanel.Children.Add(floatingBorder);
            if (floatingTextBox != null)
            {
                // Handlers are detached before being attached so repeated Loaded events leave
                // exactly one KeyUp and one LostFocus handler.
                floatingTextBox.KeyUp -= TextBox_ValidateChanges;
                floatingTextBox.LostFocus -= TextBox_ValidateChanges;
                floatingTextBox.KeyUp += TextBox_ValidateChanges;
                floatingTextBox.LostFocus += TextBox_ValidateChanges;
            }
        }
        
        /// <summary>
        /// Raised by a global hook, possibly off the UI thread. The call is re-posted to the
        /// dispatcher with the same arguments and handled there.
        /// </summary>
        private void MouseHook_MouseWheel(object sender, MouseHook.MouseWheelEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action<object, MouseHook.MouseWheelEventArgs>(MouseHook_MouseWheel), new object[] { sender, e });
                return;
            }
            if (Visibility == Visibility.Visible && IsVisible == true)
            {
                // Over the main view the wheel zooms by ±15% per notch. The limit is checked
                // before each step, so zoom can end up one step past it; for example, 1.9 with a
                // max of 2.0 becomes 2.185.
                if (mainViewWrapper.IsMouseOver == true)
                {
                    if (e.Delta > 0)
                    {
                        if (zoom < maxZoomLimit)
                        {
                            zoom *= 1.15f;
                        }
                    }
                    else
                    {
                        if (zoom > minZoomLimit)
                        {
                            zoom *= 0.85f;
                        }
                    }
                    RefreshImages();
                }
                else
                {
                    // Outside the main view, the wheel steps planes only when the pointer's Y is
                    // above the mini viewer label's top-left corner in main-window coordinates.
                    Point miniViewerPosition = miniViewerLabel.TransformToAncestor(Application.Current.MainWindow).Transform(new Point(0, 0));
                    if (e.Point.Y < miniViewerPosition.Y)
                    {
                        if (e.Delta > 0)
                        {
                            if (StepPlaneUpCommand != null)
                                StepPlaneUpCommand.Execute(null);
                        }
                        else
                        {
                            if (StepPlaneDownCommand != null)
                                StepPlaneDownCommand.Execute(null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the press point as the drag origin; mainView_MouseMove pans relative to it.
        /// </summary>
        private void mainView_MouseLeftDown(object sender, MouseEventArgs e)
        {
            old_position = e.GetPosition(mainViewWrapper);
            Cursor = Cursors.Hand;
        }

        private void mainView_MouseLeftUp(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// The screen delta is divided by zoom so the offsets are kept in image units. At zoom 0.5,
        /// a 10 px drag adds 20 to move_x, and RefreshImages multiplies it back to a 10 px shift.
        /// </summary>
        private void mainView_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                return;
            }
            Point new_position = e.GetPosition(mainViewWrapper);
            move_x += (float)(new_position.X - old_position.X) / zoom;
            move_y += (float)(new_position.Y - old_position.Y) / zoom;
            old_position = new_position;
            RefreshImages();
        }

        /// <summary>
        /// viewModel is only picked up or dropped here: it is taken from DataContext on the first
        /// size change that has one, and released when DataContext becomes null. Until then the
        /// zoom, refresh and depth-box methods do nothing.
        /// </summary>
        private void mainView_SizeChanged(object sender, SizeChangedEventArgs args)
        {
            if (viewModel == null)
            {
                if (DataContext != null)
                {
                    viewModel = DataContext as ZStackBrowserViewModel;
                    viewModel.ImageStacksRefreshed += viewModel_ImageStacksRefreshed;
                }
            }
            else
            {
                if (DataContext == null)
                {
                    viewModel.ImageStacksRefreshed -= viewModel_ImageStacksRefreshed;
                    viewModel = null;
                }
            }
            UpdateSize(args.NewSize);
            UpdateCurrentFocusPlaneTextBlock();
        }

        /// <summary>
        /// New image stacks reset the zoom to fit and the pan to zero before they are laid out.
        /// </summary>
        private void viewModel_ImageStacksRefreshed(object sender, EventArgs args)
        {
            InitializeZoomAndPosition();
            RefreshImages();
        }
        
        #endregion

        #region Private methods

        /// <summary>
        /// Each resize refits the zoom and clears any pan or wheel zoom the user applied.
        /// </summary>
        private void UpdateSize(Size size)
        {
            viewSize = size;
            InitializeZoomAndPosition();
            RefreshImages();
        }

        /// <summary>
        /// Turns each stack's image-space Position and Size into pixel bounds. The origin is the
        /// view centre: Left = (Position.X + move_x) * zoom + Width / 2. With Position.X = -100,
        /// zoom 0.5 and an 800 px view, Left = 350.
        /// </summary>
        private void RefreshImages()
        {
            // Size.Empty has negative-infinite dimensions, so nothing is laid out before the first
            // real size arrives.
            if (viewSize.Height <= 0 || viewSize.Width <= 0)
            {
                return;
            }
            if (viewModel != null)
            {
                SizeF view_offset = new SizeF((float)(viewSize.Width / 2), (float)(viewSize.Height / 2));
                // Move and resize images, place images in correct position in the canvas
                foreach (ZStackImageViewModel image_stack in viewModel.ImageStacks)
                {
                    PointF corrected_position = new PointF((image_stack.Position.X + move_x) * zoom, (image_stack.Position.Y + move_y) * zoom);
                    SizeF corrected_size = new SizeF(image_stack.Size.Width * zoom, image_stack.Size.Height * zoom);
                    image_stack.Width = (int)corrected_size.Width;
                    image_stack.Height = (int)corrected_size.Height;
                    image_stack.Left = (int)(corrected_position.X + view_offset.Width);
                    image_stack.Top = (int)(corrected_position.Y + view_offset.Height);
                }
            }
            // Layout is updated synchronously on the UI thread; Dispatcher.Invoke blocks a caller
            // from another thread until it is done.
            if (!this.Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(UpdateLayout));
            }
            else
            {
                UpdateLayout();
            }
        }

        private void planeIndex_ValueTextChanged(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
            UpdateCurrentFocusPlaneTextBlock();
        }

        /// <summary>
        /// The depth shown is looked up for ZIndex - 1. With no depth for that index, the whole
        /// floating panel is hidden, not just emptied.
        /// </summary>
        private void UpdateCurrentFocusPlaneTextBlock()
        {
            if (floatingTextBox != null && viewModel != null)
            {
                Length depth = viewModel.GetDepthFromZIndex(viewModel.ZIndex - 1);
                if (depth != null)
                {
                    floatingPanel.Visibility = Visibility.Visible;
                    floatingTextBox.Text = depth.ToString("F2");
                }
                else
                {
                    floatingPanel.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Returns null when the slider is missing, its ActualHeight is NaN, or its FineSlider has
        /// no template yet.
        /// </summary>
        private StackPanel GetSliderStackPanel()
        {
            StackPanel floatingPanel = null;
            AccurateSlider planeIndex = (AccurateSlider)this.FindName("planeIndex");
            if (planeIndex != null)
            {
                FineSlider fineSlider = planeIndex.InternalFineSlider;
                if (double.IsNaN(planeIndex.ActualHeight) == false)
                {
                    if (fineSlider?.Template != null)
                    {
                        floatingPanel = fineSlider.Template.FindName("PART_FloatingPanel", fineSlider) as StackPanel;
                    }
                }
            }
            return floatingPanel;
        }

        /// <summary>
        /// Same lookup as GetSliderStackPanel, but for the PART_FloatingTextbox part of the
        /// template.
        /// </summary>
        private TextBox GetSliderTextBox()
        {
            TextBox floatingTextBlock = null;
            AccurateSlider planeIndex = (AccurateSlider)this.FindName("planeIndex");
            if (planeIndex != null)
            {
                FineSlider fineSlider = planeIndex.InternalFineSlider;
                if (double.IsNaN(planeIndex.ActualHeight) == false)
                {
                    if (fineSlider?.Template != null)
                    {
                        floatingTextBlock = fineSlider.Template.FindName("PART_FloatingTextbox", fineSlider) as TextBox;
                    }
                }
            }
            return floatingTextBlock;
        }

        private void ChannelsTabControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ChannelsTabControl.SelectedIndex == -1)
            {
                ChannelsTabControl.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Runs on every load. It selects the first tab if none is selected, re-subscribes to layer
        /// changes and rebuilds the layer tabs. The loaded flag makes the plugin tab contents be
        /// appended only once.
        /// </summary>
        private void SelectorTabControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (SelectorTabControl.SelectedIndex == -1)
            {
                SelectorTabControl.SelectedIndex = 0;
            }

            var viewModel = (ZStackBrowserViewModel)DataContext;

            // Removed first, so a tab control loaded more than once keeps one handler.
            zStackService.TileLayerChanged -= ZStackService_TileLayerChanged;
            zStackService.TileLayerChanged += ZStackService_TileLayerChanged;
            UpdateControlsForLayer(viewModel.TileLayer.CreateAdapter());

            if (!loaded)
            {
                foreach (var tabContent in viewModel.UIPluginContainer.GetControlInterfaces<IZStackBrowserTabContent>())
                {
                    Append(tabContent);
                }
                loaded = true;
            }
        }

        private void ZStackService_TileLayerChanged(object sender, ZStackTileLayerChangedEventArgs e)
        {
            UpdateControlsForLayer(e.NewLayer);
        }

        /// <summary>
        /// additionalTabItems holds only the tabs built for a layer, so they can be taken out
        /// without touching tabs created by Append. The plugins that can serve the new layer are
        /// then added in RequestedPositionInUi order. A null layer leaves no layer tabs.
        /// </summary>
        private void UpdateControlsForLayer(ITileLayer tileLayer)
        {
            // First remove existing items and clear the collection
            foreach (TabItem item in additionalTabItems)
            {
                SelectorTabControl.Items.Remove(item);
            }
            additionalTabItems.Clear();

            // Add items compatible with new layer
            if (tileLayer != null)
            {
                foreach (var item in ((ZStackBrowserViewModel)DataContext).UIPluginContainer.GetControlInterfaces<IZStackTileLayerControl>()
                    .Where(c => c.CanServe(tileLayer))
                    .OrderBy(c => c.RequestedPositionInUi))
                {
                    //Create new instance of TabItem control to make sure it is not assigned with different parents
                    TabItem tabItem = new TabItem();
                    tabItem.Style = (Style)this.FindResource("VerticalTabItemStyle");
                    tabItem.VerticalContentAlignment = VerticalAlignment.Top;
                    tabItem.Header = item.Header;
                    tabItem.Content = item.Control;

                    additionalTabItems.Add(tabItem);
                    SelectorTabControl.Items.Add(tabItem);
                }
            }
        }
        #region IAppendable members

        public bool IsChild => false;

        /// <summary>
        /// Content whose TargetHeader matches an existing tab's header is merged into that tab.
        /// modifiedTabItems keeps, per tab, the list of elements it hosts: on the first merge this
        /// is the original content plus the new control. A fresh vertical StackPanel is then
        /// rebuilt from that list.
        /// </summary>
        public void Append(IZStackBrowserTabContent tabContent)
        {
            // If there's an existing tab item that matches this control's header, combine them
            TabItem tabItem = SelectorTabControl.Items.OfType<TabItem>().FirstOrDefault(i => i.Header as string == tabContent.TargetHeader);
            if (tabItem != null && ( !modifiedTabItems.ContainsKey(tabItem) || !modifiedTabItems[tabItem].Contains(tabContent.Control)))
            {
                // Swap controls for a StackPanel, so that we can put multiple controls in the same tab item
                if (modifiedTabItems.ContainsKey(tabItem))
                {
                    modifiedTabItems[tabItem].Add(tabContent.Control);
                }
                else
                {
                    modifiedTabItems.Add(tabItem, new List<UIElement> { tabItem.Content as UIElement, tabContent.Control });
                }
                var m_panel = new StackPanel() { Orientation = Orientation.Vertical };
                // A StackPanel built by an earlier merge is emptied so its children can be
                // re-parented; a WPF element can only have one parent at a time.
                if (tabItem.Content is StackPanel oldPanel && !modifiedTabItems[tabItem].Contains(oldPanel))
                {
                    oldPanel.Children.Clear();
                }
                // Clearing Content first detaches the original content, so it can become a child
                // of the new panel.
                tabItem.Content = null;
                foreach (var item in modifiedTabItems[tabItem])
                {
                    m_panel.Children.Add(item);
                }
                tabItem.Content = m_panel;
            }
            else // Create a new tab item to host the tab content
            {
                // Built with the same style and alignment as the layer tabs.
                TabItem newTabItem = new TabItem
                {
                    Style = (Style)this.FindResource("VerticalTabItemStyle"),
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Header = tabContent.TargetHeader,
                    Content = tabContent.Control
                };
                SelectorTabControl.Items.Add(newTabItem);
            }
        }
        #endregion
        /// <summary>
        /// Runs on KeyUp and LostFocus. Key events other than Return are ignored, while losing
        /// focus always commits.
        /// </summary>
        private void TextBox_ValidateChanges(object sender, EventArgs e)
        {
            if (viewModel != null)
            {
                if (e is KeyEventArgs keyEvent && !Key.Return.Equals(keyEvent.Key))
                {
                    return;
                }
                TextBox zStackIndexTextbox = sender as TextBox;
                // When parsing fails, a NaN or infinite value restores the last valid text.
                // Otherwise the parsed value is kept, and a missing unit defaults to micrometres.
                if (!Length.ParseForValueAndUnit(zStackIndexTextbox.Text, out double value, out LinearUnit unit))
                {
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        RefreshTextBoxValue();
                        return;
                    }
                    if (unit == null)
                    {
                        unit = LinearUnit.Micrometers;
                    }
                }
                Length depth = new Length(value, unit);
                // Any exception from SetZIndexFromDepth is logged and resets the plane to depth
                // zero. The finally block then rewrites the box from the view model, so it always
                // shows the depth actually in effect.
                try
                {
                    viewModel.SetZIndexFromDepth(depth);
                }
                catch (Exception)
                {
                    Log.Warning("User entered a wrong depth value, setting to default");
                    viewModel.SetZIndexFromDepth(Length.Zero);
                }
                finally
                {
                    RefreshTextBoxValue();
                }
            }
        }

        private void planeIndex_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            RefreshTextBoxValue();
        }

        /// <summary>
        /// Unlike UpdateCurrentFocusPlaneTextBlock, this leaves the panel's visibility alone and
        /// keeps the old text when there is no depth.
        /// </summary>
        private void RefreshTextBoxValue()
        {
            if (viewModel != null && floatingTextBox != null)
            {
                Length depth = viewModel.GetDepthFromZIndex(viewModel.ZIndex - 1);
                if (depth != null)
                {
                    floatingTextBox.Text = depth.ToString("F2");
                }
            }
        }

        private void planeIndex_Loaded(object sender, RoutedEventArgs e)
        {
            ComputeSliderExperience();
            var accurateSlider = sender as AccurateSlider;

            if (accurateSlider != null)
            {
                // Uses the slider's own DataContext, not the viewModel field, which may still be
                // null before the first size change.
                ZStackBrowserViewModel viewModel = accurateSlider.DataContext as ZStackBrowserViewModel;
                if (viewModel != null)
                {
                    sliderFullRangeSupport.StartForcingFullRange(viewModel, accurateSlider);
                }
            }
        }

        private void planeIndex_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ComputeSliderExperience();
        }

        private void planeIndex_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ComputeSliderExperience();
        }

        /// <summary>
        /// Scales the slider's tick frequency with the plane count and slider height. For example,
        /// 300 planes give 300 * 2 / 100 = 6 pieces, and at 500 px height the frequency is 1000 * 6
        /// / 500 = 12. Piece counts below 1, infinite or NaN are clamped to 1.
        /// </summary>
        private void ComputeSliderExperience()
        {
            if (viewModel != null && viewModel.TileLayer != null)
            {
                double numberOfPieces = (viewModel.TileLayer.Planes * 2) / 100;
                if (numberOfPieces < 1 || double.IsInfinity(numberOfPieces) || double.IsNaN(numberOfPieces))
                {
                    numberOfPieces = 1;
                }
                double tickBarFrequency = (1d/planeIndex.ActualHeight * 1000d * numberOfPieces);
                planeIndex.RangeTickBarFrequency = tickBarFrequency;
                planeIndex.FineDownTickBarFrequency = tickBarFrequency;
                planeIndex.FineUpTickBarFrequency = tickBarFrequency;

                viewModel.RefreshValues();
                planeIndex.UpdateLayout();
            }
        }

        /// <summary>
        /// Fits the whole scan into the view: it starts from the width ratio and falls back to the
        /// height ratio if the scan would be too tall. For an 800×600 view and a 1000×1000 scan,
        /// 0.8 gives 800 &gt; 600, so zoom is 0.6. The wheel limits are 1% and 400% of that fit.
        /// </summary>
        private void InitializeZoomAndPosition()
        {
            ZStackBrowserViewModel currentViewModel = viewModel;
            if (currentViewModel != null && currentViewModel.TileLayer != null)
            {
                zoom = (float) viewSize.Width / currentViewModel.TileLayer.ScanResolution.Width;
                if (viewSize.Height < currentViewModel.TileLayer.ScanResolution.Height * zoom)
                {
                    zoom = (float) viewSize.Height / currentViewModel.TileLayer.ScanResolution.Height;
                }

                minZoomLimit = zoom / 100;
                maxZoomLimit = 400 * zoom / 100;
                move_x = 0f;
                move_y = 0f;
            }
        }
        #endregion
        #region Private members

        /// <summary>
        /// Resolved from MapsServices on each access, not cached.
        /// </summary>
        private IZStackBrowserService zStackService => MapsServices.GetService<IZStackBrowserService>();

        /// <summary>
        /// Set and cleared only by mainView_SizeChanged; most methods skip their work while it is
        /// null.
        /// </summary>
        ZStackBrowserViewModel viewModel;
        StackPanel floatingPanel;
        TextBlock floatingTextBlock;
        TextBox floatingTextBox;
        /// <summary>
        /// zoom is pixels per image unit; move_x and move_y are pan offsets in image units, added
        /// before zoom is applied.
        /// </summary>
        float zoom;
        float maxZoomLimit;
        float minZoomLimit;
        float move_x;
        float move_y;
        /// <summary>
        /// Last pointer position during a drag, in mainViewWrapper coordinates.
        /// </summary>
        Point old_position;
        bool loaded;

        //! Stores the main view dimensions.
        private Size viewSize = Size.Empty;

        private readonly SliderFullRangeSupport sliderFullRangeSupport;

        // Tab controls
        private List<TabItem> additionalTabItems = new List<TabItem>();
        /// <summary>
        /// Maps each merged tab to the elements it hosts, in display order, so later merges can
        /// rebuild its panel.
        /// </summary>
        private Dictionary<TabItem, List<UIElement>> modifiedTabItems = new Dictionary<TabItem, List<UIElement>>();

        #endregion

    }
}
