/*
 * Turns a LicenseOption into text for display: "Unlicensed" when it is not activated, otherwise
 * either the label "Unlimited" or the expiration date written in MM-dd-yyyy form. Any value that
 * is not a LicenseOption raises an ArgumentException, and the conversion works one way only.
 */
using Maps.Licensing;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Maps.UI.Views.Converters
{
    [ValueConversion(typeof(LicenseOption),typeof(string))]
    public class LicenseReadableDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            LicenseOption license = value as LicenseOption;
            if (null != license)
            {
                if (!license.IsActivated)
                {
                    return "Unlicensed";
                }

                if (!license.ExpirationDate.HasValue || license.ExpirationDate.Value.CompareTo(DateTime.Now) < 0)
                {
                    return "Unlimited";
                }

                return license.ExpirationDate.HasValue ? license.ExpirationDate.Value.ToString("MM-dd-yyyy") : null;
            }
            else
            {
                // Null and any other type throw instead of falling back to text, so the binding
                // must always supply a LicenseOption.
                throw new ArgumentException("LicenseReadableDateConverter cannot convert value argument as LicenseOption");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way; a two-way binding that pushes text back reaches this
            // exception.
            throw new NotSupportedException();
        }
    }
}
