// Base of the unified UI converters that XAML writes as markup extensions ({uutils:XConverter}): each gives itself.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace UnifiedUI.Utils
{
    public abstract class ConverterExtension : MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        /// <summary>
        /// The value as the target type: a bool as a visibility, a colour as a brush, anything as text, or through the
        /// target type's converter; otherwise the value itself.
        /// </summary>
        protected static object ToTargetType(object value, Type targetType, CultureInfo culture)
        {
            if (value == null || targetType == null || targetType == typeof(object) || targetType.IsInstanceOfType(value))
            {
                return value;
            }
            if (targetType == typeof(Visibility) && value is bool visible)
            {
                return visible ? Visibility.Visible : Visibility.Collapsed;
            }
            if (targetType.IsAssignableFrom(typeof(SolidColorBrush)) && value is Color color)
            {
                return new SolidColorBrush(color);
            }
            if (targetType == typeof(string))
            {
                return System.Convert.ToString(value, culture);
            }
            TypeConverter converter = TypeDescriptor.GetConverter(targetType);
            return converter.CanConvertFrom(value.GetType()) ? converter.ConvertFrom(null, culture, value) : value;
        }
    }
}
