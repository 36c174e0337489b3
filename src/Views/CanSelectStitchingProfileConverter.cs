/*
 * Maps a boolean to a stitching profile prompt. False says that only one profile is available, and
 * true asks the user to select one. The mapping runs one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Maps.UI.Views
{
    [ValueConversion(typeof(bool), typeof(string))]
    class CanSelectStitchingProfileConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-boolean value throws NotSupportedException, so the bound property must
            // always supply a bool.
            if (value is Boolean)
            {
                var canSelectProfile = (bool)value;
                if (!canSelectProfile)
                {
                    return "Only one stitching profile is available";
                }
                else
                {
                    return "Select a stitching profile";
                }
            }
            else
            {
                throw new NotSupportedException($"The value ({value}) should be a boolean.");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Two-way bindings would fail here, because converting back always throws.
            throw new NotSupportedException($"{typeof(CanSelectStitchingProfileConverter)} should not be able to convert back.");
        }
    }
}
