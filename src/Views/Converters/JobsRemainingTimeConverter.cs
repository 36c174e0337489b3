/*
 * Formats a remaining-time TimeSpan the same way as the single-job converter: the parameter
 * supplies the format, defaulting to "{0}". A non-TimeSpan value and TimeSpan.MaxValue show
 * "--:--:--" through that format, while zero returns the bare placeholder without applying it.
 * Spans of a day or more show fractional days, shorter ones show hh:mm:ss, and ConvertBack parses
 * text back to a TimeSpan or null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Maps.UI.Views.Converters
{
    [ValueConversion(typeof(TimeSpan), typeof(string))]
    public class JobsRemainingTimeConverter : IValueConverter
    {
        public readonly string RemainingTimeFormat = "{0}";
        public readonly string UnknownTimeRemaining = "--:--:--";
        public readonly string RoundDailyFormat = "0.0";
        public readonly string DaysMetric = " days";
        public readonly string SimpleDisplayTimeFormat = @"hh\:mm\:ss";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is expected to be a string; any other non-null parameter leaves a null
            // format for string.Format.
            string remainingTimeFormat = (parameter != null ? (parameter as string) : RemainingTimeFormat);

            TimeSpan totalRemainingTime;
            if (value is TimeSpan)
            {
                totalRemainingTime = (TimeSpan)value;
            }
            else
            {
                return string.Format(remainingTimeFormat, UnknownTimeRemaining);
            }

            if (totalRemainingTime == TimeSpan.MaxValue)
            {
                return string.Format(remainingTimeFormat, UnknownTimeRemaining);    
            }
            if (totalRemainingTime == TimeSpan.Zero)
            {
                return (UnknownTimeRemaining);
            }

            // Remove the hours if there are days
            if (totalRemainingTime.Days > 0)
            {
                // One decimal of TotalDays, so 2 days 6 hours shows as "2.3 days" after rounding
                // 2.25 under the current culture.
                return string.Format(remainingTimeFormat, totalRemainingTime.TotalDays.ToString(RoundDailyFormat) + DaysMetric);
            }

            // Display only Hours / Minutes / Seconds and no Days / Milliseconds
            TimeSpan displayedSpan = new TimeSpan(totalRemainingTime.Hours, totalRemainingTime.Minutes, totalRemainingTime.Seconds);
            // Hours, minutes and seconds are taken on their own, so sub-second parts never appear,
            // e.g. 0:00:45.900 shows "00:00:45".
            return string.Format(remainingTimeFormat, displayedSpan.ToString(SimpleDisplayTimeFormat));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                try
                {
                    // A FormatException gives null; other parse exceptions are not caught.
                    return TimeSpan.Parse(value.ToString());
                }
                catch (FormatException)
                {
                    // Just return the null value if we can't parse the string as a valid timespan
                }

                return null;
            }
            return null;
        }
    }
}
