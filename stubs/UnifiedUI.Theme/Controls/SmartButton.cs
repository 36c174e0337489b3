// Stand-in for the unified UI smart button: a button with a picture (Visual), which other buttons can carry too.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UnifiedUI.Controls
{
    public class SmartButton : Button
    {
        public static readonly DependencyProperty VisualProperty = DependencyProperty.RegisterAttached(
            "Visual", typeof(ImageSource), typeof(SmartButton), new PropertyMetadata(null));

        public ImageSource Visual
        {
            get { return (ImageSource)GetValue(VisualProperty); }
            set { SetValue(VisualProperty, value); }
        }

        public static ImageSource GetVisual(DependencyObject element)
        {
            return (ImageSource)element.GetValue(VisualProperty);
        }

        public static void SetVisual(DependencyObject element, ImageSource value)
        {
            element.SetValue(VisualProperty, value);
        }
    }
}
