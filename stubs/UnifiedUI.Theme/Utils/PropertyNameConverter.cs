// Stand-in for the unified UI general converter: converts a bound value to the target's type, or as its parameter
// (the binding's, else its own ConverterParameter) says: HiddenWhenNull, InvisibleWhenTrue, Inverted, IsStateReady,
// TriggerWhenNotNull (set = true), FileSize (bytes as text).
using System;
using System.Globalization;
using System.Windows;

namespace UnifiedUI.Utils
{
    public class PropertyNameConverter : ConverterExtension
    {
        private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

        public string ConverterParameter { get; set; }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (parameter as string ?? ConverterParameter)
            {
                case "HiddenWhenNull":
                    return value == null ? Visibility.Hidden : Visibility.Visible;
                case "InvisibleWhenTrue":
                    return value is true ? Visibility.Collapsed : Visibility.Visible;
                case "Inverted":
                    return ToTargetType(!(value is true), targetType, culture);
                case "IsStateReady":
                case "TriggerWhenNotNull":
                    return value != null && !(value is false);
                case "FileSize":
                    return FileSize(System.Convert.ToDouble(value, culture), culture);
                default:
                    return ToTargetType(value, targetType, culture);
            }
        }

        private static string FileSize(double bytes, CultureInfo culture)
        {
            int unit = 0;
            while (bytes >= 1024 && unit < SizeUnits.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }
            return bytes.ToString(unit == 0 ? "0" : "0.0", culture) + " " + SizeUnits[unit];
        }
    }
}
