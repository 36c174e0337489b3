/*
 * Code-behind whose OK button marks the view model as confirmed, when one is attached, and then
 * closes the hosting window.
 */
using System.Windows;
using Maps.UI.ViewModels;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for SelectImageSeriesControl.xaml
    /// </summary>
    public partial class SelectImageSeriesControl
    {

        public SelectImageSeriesControl()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            var vm = (DataContext as SelectImageSeriesViewModel);
            if (vm != null)
            {
                // Set before Close so the flag is already true once the window has closed.
                vm.OkayClicked = true;
            }
            Window window = Window.GetWindow(this);
            window.Close();
        }

    }
}
