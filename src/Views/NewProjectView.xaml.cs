/*
 * Code-behind that gives the project-name box keyboard focus once loaded and stops Return key
 * presses in the action box.
 */
using System.Windows;
using System.Windows.Input;
using Maps.Plugins.ViewModels;

namespace Maps.UI.Views
{
    public partial class NewProjectView
    {
        public NewProjectView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(ProjectNameTextBox);
        }

        private void ActionTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Handled keeps Return from bubbling further.
            if (e.Key == Key.Return)
                e.Handled = true;
        }
    }
}
