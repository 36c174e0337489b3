/*
 * Turns a remaining-time TimeSpan into display text for a binding, placed into the format string
 * given as the converter parameter, or "{0}" when none is given. A value that is not a TimeSpan,
 * TimeSpan.MaxValue and zero all show the "--:--:--" placeholder through that format. A span of
 * one day or more shows fractional days, and anything shorter shows hours, minutes and seconds.
 * ConvertBack parses text back into a TimeSpan and yields null for unparseable text or null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Maps.UI.Views.Converters
{
    [ValueConversion(typeof(TimeSpan), typeof(string))]
    public class JobRemainingTimeConverter : IValueConverter
    {
        public readonly string RemainingTimeFormat = "{0}";
        public readonly string JobDone = "Job done.";
        public readonly string UnknownTimeRemaining = "--:--:--";
        public readonly string RoundDailyFormat = "0.0";
        public readonly string DaysMetric = " days";
        public readonly string SimpleDisplayTimeFormat = @"hh\:mm\:ss";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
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
                return string.Format(remainingTimeFormat, UnknownTimeRemaining);
            }

            // Remove the hours if there are days
            if (totalRemainingTime.Days > 0)
            {
                // Days come from TotalDays with one decimal, so 1 day 12 hours gives "1.5 days";
                // ToString here uses the thread's current culture, not the converter's culture
                // argument.
                return string.Format(remainingTimeFormat, totalRemainingTime.TotalDays.ToString(RoundDailyFormat) + DaysMetric);
            }

            // Display only Hours / Minutes / Seconds and no Days / Milliseconds
            TimeSpan displayedSpan = new TimeSpan( totalRemainingTime.Hours, totalRemainingTime.Minutes, totalRemainingTime.Seconds );
            // Rebuilding the span from Hours, Minutes and Seconds drops milliseconds, so
            // 2:05:09.750 shows as "02:05:09".
            return string.Format(remainingTimeFormat, displayedSpan.ToString(SimpleDisplayTimeFormat));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                try
                {
                    // Only a FormatException is turned into null; other exceptions from parsing
                    // propagate to the caller.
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
