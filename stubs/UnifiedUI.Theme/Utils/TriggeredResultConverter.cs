// Stand-in for the unified UI result converter: gives the bound value as the target's type (text for a text).
using System;
using System.Globalization;

namespace UnifiedUI.Utils
{
    public class TriggeredResultConverter : ConverterExtension
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ToTargetType(value, targetType, culture);
        }
    }
}
