// Stand-in for the unified UI wrapping panel: a wrap panel whose items are ColumnWidth wide.
using System.Windows;
using System.Windows.Controls;

namespace UnifiedUI.Utils
{
    public class WrappedPanel : WrapPanel
    {
        public static readonly DependencyProperty ColumnWidthProperty = DependencyProperty.Register(
            nameof(ColumnWidth), typeof(double), typeof(WrappedPanel), new PropertyMetadata(double.NaN, OnColumnWidthChanged));

        public double ColumnWidth
        {
            get { return (double)GetValue(ColumnWidthProperty); }
            set { SetValue(ColumnWidthProperty, value); }
        }

        private static void OnColumnWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WrappedPanel)d).ItemWidth = (double)e.NewValue;
        }
    }
}
