// Stand-in for the unified UI text box behaviour: the attached Text is shown as the text box's text.
using System.Windows;
using System.Windows.Controls;

namespace UnifiedUI.Utils
{
    public static class TextBoxBehavior
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(TextBoxBehavior), new PropertyMetadata(null, OnTextChanged));

        public static string GetText(DependencyObject element)
        {
            return (string)element.GetValue(TextProperty);
        }

        public static void SetText(DependencyObject element, string value)
        {
            element.SetValue(TextProperty, value);
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TextBox)d).Text = (string)e.NewValue;
        }
    }
}
