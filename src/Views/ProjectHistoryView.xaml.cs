using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Maps.Plugins.Services;
using Maps.Plugins.Views;
using Maps.Plugins.Views.Utilities;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    /// <summary>
    /// User control that lists all project recently opened
    /// </summary>
    public partial class ProjectHistoryView
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ProjectHistoryView()
        {
            // Both the list view and the thumbnail view share this double-click handler and focus
            // handler.
            InitializeComponent();
        }

        /// <summary>
        /// This event is called when a project in the list is double-clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Projects_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Traverse up from the mouse down event x:Source to see if there's a border with the DataTemplate attached
            var templateParent = VisualTreeExtensions.GetVisualAncestor<Control>(e.OriginalSource as DependencyObject);
            // Only double-clicks that land inside an item's content control open a project; clicks
            // on scroll bars or empty space are ignored.
            if (templateParent is ContentControl)
            {
                try
                {
                    // If the DataContext is not a ProjectHistoryViewModel, vm is null and the
                    // resulting exception is caught and logged below.
                    var vm = DataContext as ProjectHistoryViewModel;

                    if (vm.ProjectsClickedCommand.CanExecute(null))
                    {
                        vm.ProjectsClickedCommand.Execute(null);
                        // The command is logged only when it actually ran.
                        UiLog.LogCommand("ProjectsClickedCommand", null, vm);
                    }

                    // Track event: Project/Load -- WV2
                    var revulyticsSvc = Maps.Common.Services.MapsServices.GetService<Maps.UsageTracking.IRevulyticsService>();
                    // Usage tracking is optional; when the service is not registered the event is
                    // simply not sent.
                    if (revulyticsSvc != null)
                    {
                        Console.WriteLine("TrackEvent - Load: " + revulyticsSvc.revulyticsSDK.TrackEvent("Project", "Load", "")); // WV2
                    }
                }
                catch (Exception x)
                {
                    // Any failure while opening is logged rather than rethrown, so the view stays
                    // usable.
                    Log.Error("Exception thrown while trying to open the project.", x);
                }
            }
        }

        /// <summary>
        /// Occurs when an element of a thumbnail item has received focus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnChildGotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing a control inside a thumbnail selects its item, so keyboard focus and
            // selection stay in step.
            object o = (sender as StackPanel).DataContext;
            // An item that is already selected is left alone, which keeps a multiple selection
            // intact.
            if (!thumbViewProjects.SelectedItems.Contains(o))
            {
                thumbViewProjects.SelectedItem = o;
            }
        }
    }
}
