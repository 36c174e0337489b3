// Stand-in for the plug-in framework's colour lookup tables: gray, the primary and secondary colours, and fire,
// each given as its colour stops (ARGB); a gradient brush spreads the stops between the two offsets.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Maps.Common.Services
{
    public class LookupTableService : ILookupTableService
    {
        private static readonly Dictionary<string, uint[]> Tables = new Dictionary<string, uint[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Gray", new[] { 0xFF000000, 0xFFFFFFFF } },
            { "Grey", new[] { 0xFF000000, 0xFFFFFFFF } },
            { "Red", new[] { 0xFF000000, 0xFFFF0000 } },
            { "Green", new[] { 0xFF000000, 0xFF00FF00 } },
            { "Blue", new[] { 0xFF000000, 0xFF0000FF } },
            { "Cyan", new[] { 0xFF000000, 0xFF00FFFF } },
            { "Magenta", new[] { 0xFF000000, 0xFFFF00FF } },
            { "Yellow", new[] { 0xFF000000, 0xFFFFFF00 } },
            { "Fire", new[] { 0xFF000000, 0xFF800080, 0xFFFF0000, 0xFFFFFF00, 0xFFFFFFFF } }
        };

        public dynamic CreateGradientBrush(string lookupTableName, double startOffset, double endOffset)
        {
            if (lookupTableName == null || !Tables.TryGetValue(lookupTableName, out uint[] colors))
            {
                return null;
            }
            var brush = new LinearGradientBrush();
            for (int i = 0; i < colors.Length; i++)
            {
                uint c = colors[i];
                var color = Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c);
                brush.GradientStops.Add(new GradientStop(color, startOffset + (endOffset - startOffset) * i / (colors.Length - 1)));
            }
            return brush;
        }
    }
}
