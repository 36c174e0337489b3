using Maps.Common.Utils;
using Rendario.Stitching.Types;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Maps.UI.Views.Converters
{
    /// <summary>
    /// Shows a raw image (a tile of the manual tile alignment) as a WPF image; no image gives none.
    /// </summary>
    [ValueConversion(typeof(RawImage), typeof(System.Windows.Media.ImageSource))]
    public class RawImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as RawImage)?.ToBitmapSource();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
