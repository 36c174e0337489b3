/*
 * Code-behind for a control whose inputs share two handlers: Return pushes the bound text to its
 * source, and gaining focus selects all the text. The key handler accepts TextBox and ComboBox
 * senders and the focus handler only TextBox; any other sender throws ArgumentException.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for StagePositionControl.xaml
    /// </summary>
    public partial class StagePositionControl : UserControl
    {
        public StagePositionControl()
        {
            InitializeComponent();
        }

        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return) || (e.Key == Key.Return))
            {
                System.Windows.Data.BindingExpression exp;
                if (sender is TextBox)
                {
                    exp = ((TextBox)sender).GetBindingExpression(TextBox.TextProperty);
                }
                else if (sender is ComboBox)
                {
                    // For a ComboBox, the binding on its Text property is the one committed.
                    exp = ((ComboBox)sender).GetBindingExpression(ComboBox.TextProperty);
                }
                else
                {
                    throw new ArgumentException("Unknown control type linked to textBox_KeyDown");
                }
                //Not clear why, but exp is null sometimes
                if (exp != null)
                {
                    // UpdateSource writes the control's current text into the bound property
                    // straight away, instead of waiting for the binding's usual update trigger.
                    exp.UpdateSource();
                }
            }
        }

        private void textBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox;
            if (sender is TextBox)
            {
                textBox = (TextBox)sender;
            }
            else
            {
                // Hooking this handler to anything but a TextBox is treated as a wiring error.
                throw new ArgumentException("Unknown control type linked to textBox_GotFocus");
            }
            //select all the characters
            textBox.SelectAll();
        }


    }
}
