/*
 * Lets the user pick a System.Drawing.Color through buttons whose Tag holds a color name, and
 * outlines the matching Border. A click sets SelectedColor, which binds two-way. Each change of
 * SelectedColor walks the logical tree and gives each Border a blue outline if its Tag names the
 * selected color, or a transparent one otherwise.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Maps.UI.Views
{
    /// <summary>
    /// Interaction logic for ColorPicker.xaml
    /// </summary>
    public partial class ColorPicker : UserControl
    {
        /// <summary>
        /// Defaults to Cyan, and this is a System.Drawing.Color, not a WPF Media Color.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(System.Drawing.Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata() { DefaultValue = System.Drawing.Color.Cyan, BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        public ColorPicker()
        {
            InitializeComponent();
        }

        public System.Drawing.Color SelectedColor
        {
            get { return (System.Drawing.Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag must be a string color name; any other Tag type fails the
            // cast.
            SelectedColor = System.Drawing.Color.FromName((string)((Button)sender).Tag);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property.Equals(SelectedColorProperty))
            {
                ForEachControlRecursive(this, HighLightButton);
            }
        }

        void HighLightButton(FrameworkElement e)
        {
            if (e is Border)
            {
                Border k = e as Border;
                // System.Drawing.Color equality compares the known-color identity and name as well
                // as the ARGB value, so a color built with FromArgb does not match a named Tag
                // even when its channels are the same.
                if (System.Drawing.Color.FromName((string)k.Tag) == SelectedColor)
                {
                    k.BorderBrush = new SolidColorBrush(Colors.MediumBlue);
                }
                else
                {
                    k.BorderBrush = new SolidColorBrush(Colors.Transparent);
                }
            }
        }

        void ForEachControlRecursive(Object root, Action<FrameworkElement> action)
        {
            FrameworkElement rootElement = root as FrameworkElement;
            if (rootElement != null)
                action(rootElement);

            // LogicalTreeHelper can also return children that are not DependencyObjects, such as
            // plain strings. Because the method takes object, it skips those without throwing.
            if (root is DependencyObject)
                foreach (Object child in LogicalTreeHelper.GetChildren((DependencyObject)root))
                    ForEachControlRecursive(child, action);
        }
    }
}
