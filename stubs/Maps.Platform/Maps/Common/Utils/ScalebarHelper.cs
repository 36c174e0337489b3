// Stand-in for the plug-in framework's scale bar helper: picks a round bar length for an image's pixel size and draws bar and label with GDI+.
using System;
using System.Drawing;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.Utils
{
    public static class ScalebarHelper
    {
        private static readonly string[] Units = { "m", "mm", "µm", "nm", "pm" };

        /// <summary>
        /// The bar is the longest round length (1, 2 or 5 times a power of ten) that fits in a fifth
        /// of the image's width; metersPerPixel is the stage length of one image pixel.
        /// </summary>
        public static ScalebarProperties CalculateScalebarProperties(Size imageSize, double metersPerPixel, bool largeImage, Font font = null)
        {
            double maxMeters = imageSize.Width / 5.0 * metersPerPixel;
            double meters = RoundLength(maxMeters);
            int barLength = metersPerPixel > 0 ? (int)Math.Round(meters / metersPerPixel) : 0;
            int margin = Math.Max(4, imageSize.Height / (largeImage ? 100 : 60));
            font = font ?? new Font(FontFamily.GenericSansSerif, Math.Max(8, imageSize.Height / (largeImage ? 60 : 40)), GraphicsUnit.Pixel);
            string label = FormatLength(meters);
            int barHeight = Math.Max(3, font.Height / 3);
            Size textSize;
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                textSize = Size.Ceiling(graphics.MeasureString(label, font));
            }
            Size boxSize = new Size(Math.Max(barLength, textSize.Width) + 2 * margin, textSize.Height + barHeight + 3 * margin);
            return new ScalebarProperties(barLength, barHeight, label, font, boxSize, margin);
        }

        public static void DrawScalebar(Image image, ScalebarProperties properties, Point location)
        {
            using (Graphics graphics = Graphics.FromImage(image))
            {
                DrawScalebar(graphics, properties, location, new ScalebarDrawingTools());
            }
        }

        /// <summary>Draws the box with the label over the bar, its top left corner at location.</summary>
        public static void DrawScalebar(Graphics graphics, ScalebarProperties properties, Point location, ScalebarDrawingTools tools)
        {
            Rectangle box = new Rectangle(location, properties.BoxSize);
            graphics.FillRectangle(tools.ScaleBarBorderBrush, box);
            SizeF textSize = graphics.MeasureString(properties.Label, properties.Font);
            float textX = box.X + (box.Width - textSize.Width) / 2;
            graphics.DrawString(properties.Label, properties.Font, tools.ScaleBarTextBrush, textX, box.Y + properties.Margin);
            int barX = box.X + (box.Width - properties.BarLength) / 2;
            int barY = box.Bottom - properties.Margin - properties.BarHeight;
            graphics.FillRectangle(tools.ScaleBarBrush, barX, barY, properties.BarLength, properties.BarHeight);
        }

        private static double RoundLength(double maxMeters)
        {
            if (maxMeters <= 0 || double.IsNaN(maxMeters) || double.IsInfinity(maxMeters))
            {
                return 0;
            }
            double power = Math.Pow(10, Math.Floor(Math.Log10(maxMeters)));
            foreach (double factor in new[] { 5.0, 2.0, 1.0 })
            {
                if (factor * power <= maxMeters)
                {
                    return factor * power;
                }
            }
            return power;
        }

        private static string FormatLength(double meters)
        {
            double value = meters;
            int unit = 0;
            while (value != 0 && Math.Abs(value) < 1 && unit < Units.Length - 1)
            {
                value *= 1000;
                unit++;
            }
            return Math.Round(value, 3) + " " + Units[unit];
        }
    }
}
