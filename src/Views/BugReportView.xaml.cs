/*
 * Raises ViewDone when the view's button is clicked, leaving the response to subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for BugReportView.xaml
    /// </summary>
    public partial class BugReportView : UserControl
    {
        public event EventHandler ViewDone;

        public BugReportView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call skips raising the event when nothing has subscribed.
            ViewDone?.Invoke(this, EventArgs.Empty);
        }
    }
}
