// Stand-in for the plug-in framework's conversion of a WPF colour to a GDI+ colour.
namespace Maps.Common.Various
{
    public static class ColorExtensions
    {
        public static System.Drawing.Color ToDrawingColor(this System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
