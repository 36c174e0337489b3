// Stand-in for the application core's text form of a percentage (the number, 50 for half), so a text box can edit one.
using System;
using System.ComponentModel;
using System.Globalization;

namespace Rendario.Types
{
    public class PercentageConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string text ? new Percentage(double.Parse(text, culture ?? CultureInfo.CurrentCulture)) : base.ConvertFrom(context, culture, value);
        }
    }
}
