// Stand-in for the plug-in framework's colour lookup tables: gray, the primary and secondary colours, and fire,
// each given as its colour stops; a gradient brush spreads the stops between the two offsets.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Maps.Common.Services
{
    public class LookupTableService : ILookupTableService
    {
        private static readonly Dictionary<string, Color[]> Tables = new Dictionary<string, Color[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Gray", new[] { Colors.Black, Colors.White } },
            { "Grey", new[] { Colors.Black, Colors.White } },
            { "Red", new[] { Colors.Black, Color.FromRgb(255, 0, 0) } },
            { "Green", new[] { Colors.Black, Color.FromRgb(0, 255, 0) } },
            { "Blue", new[] { Colors.Black, Color.FromRgb(0, 0, 255) } },
            { "Cyan", new[] { Colors.Black, Color.FromRgb(0, 255, 255) } },
            { "Magenta", new[] { Colors.Black, Color.FromRgb(255, 0, 255) } },
            { "Yellow", new[] { Colors.Black, Color.FromRgb(255, 255, 0) } },
            { "Fire", new[] { Colors.Black, Color.FromRgb(128, 0, 128), Color.FromRgb(255, 0, 0), Color.FromRgb(255, 255, 0), Colors.White } }
        };

        public LinearGradientBrush CreateGradientBrush(string lookupTableName, double startOffset, double endOffset)
        {
            if (lookupTableName == null || !Tables.TryGetValue(lookupTableName, out Color[] colors))
            {
                return null;
            }
            var brush = new LinearGradientBrush();
            for (int i = 0; i < colors.Length; i++)
            {
                brush.GradientStops.Add(new GradientStop(colors[i], startOffset + (endOffset - startOffset) * i / (colors.Length - 1)));
            }
            return brush;
        }
    }
}
