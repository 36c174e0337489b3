// Stand-in for the application core's text form of an angle (degrees, with or without the degree sign), so a text
// box can edit one; it serves both angle types of the core.
using System;
using System.ComponentModel;
using System.Globalization;

namespace Rendario.Types
{
    public class AngleConverter : TypeConverter
    {
        private readonly Type angleType;

        public AngleConverter(Type angleType)
        {
            this.angleType = angleType;
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (!(value is string text))
            {
                return base.ConvertFrom(context, culture, value);
            }
            double degrees = double.Parse(text.Trim().TrimEnd('°'), CultureInfo.InvariantCulture);
            return angleType == typeof(Angle)
                ? (object)Angle.FromDegrees(degrees)
                : new Rendario.Common.Quantities.Angle(degrees, Rendario.Common.Quantities.AngleUnit.Degrees);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return destinationType == typeof(string) && value is Rendario.Common.Quantities.Angle angle
                ? angle.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees).ToString(CultureInfo.InvariantCulture) + "°"
                : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
