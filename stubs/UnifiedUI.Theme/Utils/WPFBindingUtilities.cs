// Stand-in for the unified UI binding utilities: attached properties that bind a slider's value both ways with a
// delay (TwoWayBindValue, DelayValueChange in ms), raise a UI event when a check box in a context menu changes
// (ContextMenuChangedEvent), and mark an element under the mouse (IsMouseIn); and the objects bindings take as source
// (CommonObjectsProvider.Translator[key] translates the key).
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using WpfTranslationLibrary;

namespace UnifiedUI.Utils
{
    /// <summary>
    /// Setting TwoWayBindValue hooks the RangeBase's ValueChanged once (unhook, then hook) and
    /// copies the value into Value. Each later change writes back at once when DelayValueChange is
    /// 0 or less. Otherwise it restarts a per-element DispatcherTimer kept in DelayTimer, so with
    /// 300 ms and changes at 0 and 100 ms the write comes at 400 ms. ContextMenuChangedEvent hooks
    /// Checked and Unchecked once in the same way and raises its UiEvent on each. IsMouseIn is only
    /// stored.
    /// </summary>
    public static class WPFBindingUtilities
    {
        public static readonly DependencyProperty IsMouseInProperty = DependencyProperty.RegisterAttached(
            "IsMouseIn", typeof(bool), typeof(WPFBindingUtilities), new PropertyMetadata(false));

        public static readonly DependencyProperty DelayValueChangeProperty = DependencyProperty.RegisterAttached(
            "DelayValueChange", typeof(int), typeof(WPFBindingUtilities), new PropertyMetadata(0));

        public static readonly DependencyProperty TwoWayBindValueProperty = DependencyProperty.RegisterAttached(
            "TwoWayBindValue", typeof(double), typeof(WPFBindingUtilities),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTwoWayBindValueChanged));

        public static readonly DependencyProperty ContextMenuChangedEventProperty = DependencyProperty.RegisterAttached(
            "ContextMenuChangedEvent", typeof(UiEvent), typeof(WPFBindingUtilities), new PropertyMetadata(null, OnContextMenuChangedEventChanged));

        private static readonly DependencyProperty DelayTimerProperty = DependencyProperty.RegisterAttached(
            "DelayTimer", typeof(DispatcherTimer), typeof(WPFBindingUtilities), new PropertyMetadata(null));

        public static CommonObjects CommonObjectsProvider { get; } = new CommonObjects();

        public static bool GetIsMouseIn(DependencyObject element)
        {
            return (bool)element.GetValue(IsMouseInProperty);
        }

        public static void SetIsMouseIn(DependencyObject element, bool value)
        {
            element.SetValue(IsMouseInProperty, value);
        }

        public static int GetDelayValueChange(DependencyObject element)
        {
            return (int)element.GetValue(DelayValueChangeProperty);
        }

        public static void SetDelayValueChange(DependencyObject element, int value)
        {
            element.SetValue(DelayValueChangeProperty, value);
        }

        public static double GetTwoWayBindValue(DependencyObject element)
        {
            return (double)element.GetValue(TwoWayBindValueProperty);
        }

        public static void SetTwoWayBindValue(DependencyObject element, double value)
        {
            element.SetValue(TwoWayBindValueProperty, value);
        }

        public static UiEvent GetContextMenuChangedEvent(DependencyObject element)
        {
            return (UiEvent)element.GetValue(ContextMenuChangedEventProperty);
        }

        public static void SetContextMenuChangedEvent(DependencyObject element, UiEvent value)
        {
            element.SetValue(ContextMenuChangedEventProperty, value);
        }

        private static void OnTwoWayBindValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var range = (RangeBase)d;
            range.ValueChanged -= OnRangeValueChanged;
            range.ValueChanged += OnRangeValueChanged;
            range.Value = (double)e.NewValue;
        }

        /// <summary>The slider's value goes back to the bound value once it has rested for DelayValueChange ms.</summary>
        private static void OnRangeValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var range = (RangeBase)sender;
            int delay = GetDelayValueChange(range);
            if (delay <= 0)
            {
                range.SetCurrentValue(TwoWayBindValueProperty, range.Value);
                return;
            }
            var timer = (DispatcherTimer)range.GetValue(DelayTimerProperty);
            if (timer == null)
            {
                timer = new DispatcherTimer(DispatcherPriority.Normal, range.Dispatcher);
                timer.Tick += (s, args) =>
                {
                    timer.Stop();
                    range.SetCurrentValue(TwoWayBindValueProperty, range.Value);
                };
                range.SetValue(DelayTimerProperty, timer);
            }
            timer.Interval = TimeSpan.FromMilliseconds(delay);
            timer.Stop();
            timer.Start();
        }

        private static void OnContextMenuChangedEventChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var toggle = (ToggleButton)d;
            toggle.Checked -= RaiseContextMenuChangedEvent;
            toggle.Unchecked -= RaiseContextMenuChangedEvent;
            toggle.Checked += RaiseContextMenuChangedEvent;
            toggle.Unchecked += RaiseContextMenuChangedEvent;
        }

        private static void RaiseContextMenuChangedEvent(object sender, RoutedEventArgs e)
        {
            GetContextMenuChangedEvent((DependencyObject)sender)?.Raise();
        }

        public class CommonObjects
        {
            public Translations Translator { get; } = new Translations();
        }

        public class Translations
        {
            public string this[string key] => TranslationViewModel.Translate(key);
        }
    }
}
