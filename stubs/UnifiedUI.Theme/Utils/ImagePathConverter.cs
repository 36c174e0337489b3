// Stand-in for the unified UI image converter: an image file name (in the UUIAssets resources) or URI as an image;
// an image that can't be found gives none.
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;

namespace UnifiedUI.Utils
{
    public class ImagePathConverter : ConverterExtension
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string path = System.Convert.ToString(value, culture);
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            if (!Uri.TryCreate(path, UriKind.Absolute, out Uri uri))
            {
                uri = new Uri("pack://application:,,,/UUIAssets;component/Resources/" + path, UriKind.Absolute);
            }
            try
            {
                return new BitmapImage(uri);
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
