/*
 * Code-behind for the scan rotation inputs: pressing Return pushes a text box's or combo box's
 * text into its bound source, and focusing a text box selects all its text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Maps.UI.Views
{
    public partial class ScanRotationControl
    {
        public ScanRotationControl()
        {
            InitializeComponent();
        }

        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                BindingExpression be;
                // Any other sender type throws, so the handler must be wired only to a TextBox or
                // ComboBox.
                if (sender is TextBox)
                    be = ((TextBox)sender).GetBindingExpression(TextBox.TextProperty);
                else if (sender is ComboBox)
                    be = ((ComboBox)sender).GetBindingExpression(ComboBox.TextProperty);
                else throw new ArgumentException("Unknown control type linked to textBox_KeyDown");

                // A control with no Text binding gives null, and the key press is then ignored.
                if (be != null)
                    be.UpdateSource();
            }
        }

        private void textBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox;
            if (sender is TextBox)
                textBox = (TextBox)sender;
            else 
                throw new ArgumentException("Unknown control type linked to textBox_GotFocus");

            // Selecting all lets typing replace the previous value at once.
            textBox.SelectAll();
        }
    }
}
