// Stand-in for the application core's colors that tiles can be tinted with when shown see-through in tile alignment.
using System;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.Perseus.Project
{
    public class TransparentColor
    {
        public static readonly TransparentColor[] AvailableColors =
        {
            new TransparentColor("Red", Color.Red),
            new TransparentColor("Green", Color.Lime),
            new TransparentColor("Blue", Color.Blue),
            new TransparentColor("Yellow", Color.Yellow),
            new TransparentColor("Cyan", Color.Cyan),
            new TransparentColor("Magenta", Color.Magenta)
        };

        private TransparentColor(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }

        public Color Color { get; }

        /// <summary>The available color of that name (ignoring case); the first one for an unknown name.</summary>
        public static TransparentColor FromString(string name)
        {
            return AvailableColors.FirstOrDefault(color => string.Equals(color.Name, name, StringComparison.OrdinalIgnoreCase)) ?? AvailableColors[0];
        }

        public override string ToString() => Name;
    }
}
