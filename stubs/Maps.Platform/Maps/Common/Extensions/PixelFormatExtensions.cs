// Stand-in for the plug-in framework's text of a WPF pixel format for the user, e.g. "Gray16 (16 bit)".
namespace Maps.Common.Extensions
{
    public static class PixelFormatExtensions
    {
        public static string ToFormattedString(this System.Windows.Media.PixelFormat pixelFormat)
        {
            return $"{pixelFormat} ({pixelFormat.BitsPerPixel} bit)";
        }
    }
}
