// Stand-in for the application core's color helpers: scaling a color and picking a readable text color on it.
using System;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Project
{
    public static class ColorUtilities
    {
        /// <summary>The color with red, green and blue scaled by the factor (alpha kept).</summary>
        public static Color Multiply(Color color, float factor)
        {
            return Color.FromArgb(color.A, Scale(color.R, factor), Scale(color.G, factor), Scale(color.B, factor));
        }

        /// <summary>Black on light colors, white on dark ones.</summary>
        public static Color DetermineTextColor(Color background)
        {
            double luminance = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B;
            return luminance > 128 ? Colors.Black : Colors.White;
        }

        private static byte Scale(byte value, float factor)
        {
            return (byte)Math.Max(0, Math.Min(255, Math.Round(value * factor)));
        }
    }
}
