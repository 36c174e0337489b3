/*
 * Status bar control that swaps the job popup button's chevron image as the popup opens and
 * closes, and brings up the popup on its processing tab when the busy spinner is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using UnifiedUI.Controls;
using Maps.Plugins.Services;
using Maps.Plugins.Interfaces;

namespace Maps.UI.Views
{
	/// <summary>
	/// Interaction logic for StatusBarJobControl.xaml
	/// </summary>
	public partial class StatusBarJobControl : UserControl
    {
        public StatusBarJobControl()
        {
            InitializeComponent();

			// Open shows chevron.down and closed shows chevron.up; a resource that is not a
			// ControlTemplate yields null.
			JobControlPopupButton.Popup.Opened += (sender, e) => JobControlPopupButton.Image = Application.Current.FindResource("chevron.down") as ControlTemplate;
			JobControlPopupButton.Popup.Closed += (sender, e) => JobControlPopupButton.Image = Application.Current.FindResource("chevron.up") as ControlTemplate;
        }

        private void ProcessingBusySpinner_Click(object sender, RoutedEventArgs e)
        {
            // display jobs / processing tab
            JobControlPopupButton.IsChecked = true;
            // Checking the button opens the popup, then the processing tab is selected inside it.
            JobControlView.JobQueueTabs.SelectedItem = JobControlView.ProcessingTab;
        }
    }
}
