// Stand-in for the unified UI action text box: a text box with an action button (its image from ActionImage) that
// runs ActionCommand; MaxValue limits the text's length, and InformationText is its tooltip.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UnifiedUI.Assets
{
    /// <summary>
    /// Every property is a WPF dependency property. Only two have change callbacks: InformationText
    /// is copied into ToolTip, and MaxValue into MaxLength. ActionImage, ActionCommand and
    /// IsMandatory are only stored, and nothing in this stub reads them.
    /// </summary>
    public class ActionTextBox : TextBox
    {
        public static readonly DependencyProperty ActionImageProperty = DependencyProperty.Register(
            nameof(ActionImage), typeof(Uri), typeof(ActionTextBox), new PropertyMetadata(null));

        public static readonly DependencyProperty ActionCommandProperty = DependencyProperty.Register(
            nameof(ActionCommand), typeof(ICommand), typeof(ActionTextBox), new PropertyMetadata(null));

        public static readonly DependencyProperty IsMandatoryProperty = DependencyProperty.Register(
            nameof(IsMandatory), typeof(bool), typeof(ActionTextBox), new PropertyMetadata(false));

        public static readonly DependencyProperty InformationTextProperty = DependencyProperty.Register(
            nameof(InformationText), typeof(string), typeof(ActionTextBox), new PropertyMetadata(null, OnInformationTextChanged));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            nameof(MaxValue), typeof(int), typeof(ActionTextBox), new PropertyMetadata(0, OnMaxValueChanged));

        static ActionTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ActionTextBox), new FrameworkPropertyMetadata(typeof(ActionTextBox)));
        }

        public Uri ActionImage
        {
            get { return (Uri)GetValue(ActionImageProperty); }
            set { SetValue(ActionImageProperty, value); }
        }

        public ICommand ActionCommand
        {
            get { return (ICommand)GetValue(ActionCommandProperty); }
            set { SetValue(ActionCommandProperty, value); }
        }

        public bool IsMandatory
        {
            get { return (bool)GetValue(IsMandatoryProperty); }
            set { SetValue(IsMandatoryProperty, value); }
        }

        public string InformationText
        {
            get { return (string)GetValue(InformationTextProperty); }
            set { SetValue(InformationTextProperty, value); }
        }

        public int MaxValue
        {
            get { return (int)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        private static void OnInformationTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ActionTextBox)d).ToolTip = e.NewValue;
        }

        private static void OnMaxValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ActionTextBox)d).MaxLength = (int)e.NewValue;
        }
    }
}
