// Stand-in for the unified UI pop-up button: a toggle button whose content (from XAML) opens below it in a popup
// while it is checked; its face shows the control template set as Image, until then the theme's closed chevron.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

namespace UnifiedUI.Controls
{
    [ContentProperty(nameof(PopupContent))]
    public class PopUpButton : ToggleButton
    {
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(
            nameof(Image), typeof(ControlTemplate), typeof(PopUpButton), new PropertyMetadata(null, OnImageChanged));

        public PopUpButton()
        {
            Popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
            Popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(IsChecked)) { Source = this, Mode = BindingMode.TwoWay });
            Popup.SetBinding(DataContextProperty, new Binding(nameof(DataContext)) { Source = this });
            SetResourceReference(ImageProperty, "chevron.up");
        }

        public Popup Popup { get; }

        public ControlTemplate Image
        {
            get { return (ControlTemplate)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        public UIElement PopupContent
        {
            get { return Popup.Child; }
            set { Popup.Child = value; }
        }

        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PopUpButton)d).Content = e.NewValue == null ? null : new Control { Template = (ControlTemplate)e.NewValue };
        }
    }
}
