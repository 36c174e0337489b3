// Stand-in for the plug-in framework's font format of a text layer: family, size, bold and italic.
namespace Maps.Common.Types
{
    public class FontFormat
    {
        /// <summary>The default text format: 12 pixel Arial, neither bold nor italic.</summary>
        public FontFormat()
            : this("Arial", 12, false, false)
        {
        }

        public FontFormat(string fontFamily, int fontSize, bool boldText, bool italicText)
        {
            FontFamily = fontFamily;
            FontSize = fontSize;
            BoldText = boldText;
            ItalicText = italicText;
        }

        public string FontFamily { get; set; }

        public int FontSize { get; set; }

        public bool BoldText { get; set; }

        public bool ItalicText { get; set; }
    }
}
