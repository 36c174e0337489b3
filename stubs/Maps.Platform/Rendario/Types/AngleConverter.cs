// Stand-in for the application core's text form of an angle (degrees, with or without the degree sign), so a text
// box can edit one.
using System;
using System.ComponentModel;
using System.Globalization;

namespace Rendario.Types
{
    public class AngleConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string text ? Angle.FromDegrees(double.Parse(text.Trim().TrimEnd('°'), CultureInfo.InvariantCulture)) : base.ConvertFrom(context, culture, value);
        }
    }
}
