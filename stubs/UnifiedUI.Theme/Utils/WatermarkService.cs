// Stand-in for the unified UI watermark: a text box shows its attached Watermark, greyed, while it is empty.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace UnifiedUI.Utils
{
    public static class WatermarkService
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached(
            "Watermark", typeof(object), typeof(WatermarkService), new PropertyMetadata(null, OnWatermarkChanged));

        public static object GetWatermark(DependencyObject element)
        {
            return element.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject element, object value)
        {
            element.SetValue(WatermarkProperty, value);
        }

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = (TextBox)d;
            textBox.Loaded -= Update;
            textBox.TextChanged -= Update;
            textBox.Loaded += Update;
            textBox.TextChanged += Update;
            Update(textBox, null);
        }

        private static void Update(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(textBox);
            if (layer == null)
            {
                return;
            }
            foreach (Adorner adorner in layer.GetAdorners(textBox) ?? new Adorner[0])
            {
                if (adorner is WatermarkAdorner)
                {
                    layer.Remove(adorner);
                }
            }
            if (textBox.Text.Length == 0 && GetWatermark(textBox) != null)
            {
                layer.Add(new WatermarkAdorner(textBox));
            }
        }

        private class WatermarkAdorner : Adorner
        {
            public WatermarkAdorner(TextBox textBox)
                : base(textBox)
            {
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var textBox = (TextBox)AdornedElement;
                var text = new FormattedText(GetWatermark(textBox).ToString(), CultureInfo.CurrentUICulture, textBox.FlowDirection,
                    new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch), textBox.FontSize, Brushes.Gray,
                    VisualTreeHelper.GetDpi(textBox).PixelsPerDip);
                drawingContext.DrawText(text, new Point(textBox.Padding.Left + textBox.BorderThickness.Left + 2, textBox.Padding.Top + textBox.BorderThickness.Top + 1));
            }
        }
    }
}
