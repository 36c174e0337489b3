// Stand-in for the unified UI event element: a named UI event (EventUID) with its arguments (the attached EventArgs,
// usually bound); raising it raises Raised, for whoever handles that id.
using System;
using System.Windows;

namespace UnifiedUI.Utils
{
    public class UiEvent : Freezable
    {
        public static readonly DependencyProperty EventUIDProperty = DependencyProperty.Register(
            nameof(EventUID), typeof(string), typeof(UiEvent), new PropertyMetadata(null));

        public static readonly DependencyProperty EventArgsProperty = DependencyProperty.RegisterAttached(
            "EventArgs", typeof(object), typeof(UiEvent), new PropertyMetadata(null));

        public static event EventHandler Raised;

        public string EventUID
        {
            get { return (string)GetValue(EventUIDProperty); }
            set { SetValue(EventUIDProperty, value); }
        }

        public static object GetEventArgs(DependencyObject element)
        {
            return element.GetValue(EventArgsProperty);
        }

        public static void SetEventArgs(DependencyObject element, object value)
        {
            element.SetValue(EventArgsProperty, value);
        }

        public void Raise()
        {
            Raised?.Invoke(this, System.EventArgs.Empty);
        }

        protected override Freezable CreateInstanceCore()
        {
            return new UiEvent();
        }
    }
}
