// Stand-in for the unified UI multiplying converter: the bound number times the parameter (e.g. '2').
using System;
using System.Globalization;

namespace UnifiedUI.Utils
{
    public class FixedMultiplyConverter : ConverterExtension
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value, culture) * System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        }
    }
}
