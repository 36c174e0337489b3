/*
 * Code-behind that has the settings view model refresh its settings whenever the view loads; a
 * null or other-typed DataContext is skipped.
 */
using System.Windows;
using Maps.Plugins.Views;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    public partial class SettingsView : UserControlBase
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as SettingsViewModel;
            if (vm != null)
            {
                vm.RefreshSettings();
            }
        }
    }
}
