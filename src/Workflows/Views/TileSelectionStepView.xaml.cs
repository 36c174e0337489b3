/*
 * Code-behind for the tile selection view that filters typed text so that only digits reach its
 * text boxes.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Maps.UI.Workflows.Views
{
    /// <summary>
    /// Interaction logic for TileSelectionStepView.xaml
    /// </summary>
    public partial class TileSelectionStepView : UserControl
    {
        public TileSelectionStepView()
        {
            InitializeComponent();
        }

        static Regex digitsOnlyRegex = new Regex("[^0-9]+"); 
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handled set to true cancels the input. Typing "a" matches the non-digit pattern and
            // is dropped, while "7" does not match and is inserted.
            e.Handled = digitsOnlyRegex.IsMatch(e.Text);
        }
    }
}
