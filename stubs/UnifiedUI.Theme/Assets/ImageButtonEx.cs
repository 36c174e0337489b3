// Stand-in for the unified UI image button: a button that shows the image at ImageSource (a missing image shows
// nothing) and, when clicked, raises its UI events (Events).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using UnifiedUI.Utils;

namespace UnifiedUI.Assets
{
    /// <summary>
    /// The constructor gives each button its own event collection and an Image bound to ImageSource
    /// as its content. OnClick runs the base click, then raises each UiEvent in Events in order.
    /// WatermarkSource and WatermarkBrush are only stored.
    /// </summary>
    public class ImageButtonEx : Button
    {
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(
            nameof(ImageSource), typeof(Uri), typeof(ImageButtonEx), new PropertyMetadata(null));

        public static readonly DependencyProperty WatermarkSourceProperty = DependencyProperty.Register(
            nameof(WatermarkSource), typeof(Uri), typeof(ImageButtonEx), new PropertyMetadata(null));

        public static readonly DependencyProperty WatermarkBrushProperty = DependencyProperty.Register(
            nameof(WatermarkBrush), typeof(Brush), typeof(ImageButtonEx), new PropertyMetadata(null));

        public static readonly DependencyProperty EventsProperty = DependencyProperty.Register(
            nameof(Events), typeof(FreezableCollection<UiEvent>), typeof(ImageButtonEx), new PropertyMetadata(null));

        public ImageButtonEx()
        {
            // A freezable collection as a property value passes the button's data context on to its events' bindings.
            SetValue(EventsProperty, new FreezableCollection<UiEvent>());
            var image = new Image();
            image.SetBinding(Image.SourceProperty, new Binding(nameof(ImageSource)) { Source = this });
            Content = image;
        }

        public Uri ImageSource
        {
            get { return (Uri)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        public Uri WatermarkSource
        {
            get { return (Uri)GetValue(WatermarkSourceProperty); }
            set { SetValue(WatermarkSourceProperty, value); }
        }

        public Brush WatermarkBrush
        {
            get { return (Brush)GetValue(WatermarkBrushProperty); }
            set { SetValue(WatermarkBrushProperty, value); }
        }

        public FreezableCollection<UiEvent> Events => (FreezableCollection<UiEvent>)GetValue(EventsProperty);

        protected override void OnClick()
        {
            base.OnClick();
            foreach (UiEvent uiEvent in Events)
            {
                uiEvent.Raise();
            }
        }
    }
}
