// Stand-in for the unified UI margin converter: the parameter's sides (e.g. '0,6,0,12') added to the bound thickness.
using System;
using System.Globalization;
using System.Windows;

namespace UnifiedUI.Utils
{
    public class CornerTransformationConverter : ConverterExtension
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var sides = (Thickness)new ThicknessConverter().ConvertFrom(null, CultureInfo.InvariantCulture, parameter);
            Thickness bound = value is Thickness thickness ? thickness : new Thickness(System.Convert.ToDouble(value, culture));
            return new Thickness(bound.Left + sides.Left, bound.Top + sides.Top, bound.Right + sides.Right, bound.Bottom + sides.Bottom);
        }
    }
}
