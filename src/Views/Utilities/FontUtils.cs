/*
 * Builds a pixel-sized System.Drawing Font from a FontFormat, or returns the default font when the
 * format is null.
 */
using System;
using System.Drawing;
using Maps.Common.Types;

namespace Maps.UI.Views.Utilities
{
    public static class FontUtils
    {
        public static Font GetFontFrom(FontFormat fontFormat, Font defaultFont)
        {
            if (fontFormat == null)
            {
                return defaultFont;
            }
            else
            {
                // Bold adds 1 and italic adds 2, matching FontStyle.Bold and FontStyle.Italic;
                // both together give 3, which is Bold | Italic.
                FontStyle fontStyle = (FontStyle)(Convert.ToInt32(fontFormat.BoldText) + (Convert.ToInt32(fontFormat.ItalicText) * 2));

                return new Font(fontFormat.FontFamily, (float)fontFormat.FontSize, fontStyle, GraphicsUnit.Pixel);
            }
        }        
    }    
}
