// Stand-in for the unified UI reference converter: passes the bound object on as it is, both ways.
using System;
using System.Globalization;

namespace UnifiedUI.Utils
{
    public class ReferenceConverter : ConverterExtension
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
