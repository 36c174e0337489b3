// Stand-in for the unified UI icon markup extension {uutils:GeometryDrawing Name=...}: the named icon (Accept,
// StackedApply, X) as a line drawing in the theme's text colour.
using System;
using System.Windows.Markup;
using System.Windows.Media;
using UnifiedUI.Theme;

namespace UnifiedUI.Utils
{
    [MarkupExtensionReturnType(typeof(Drawing))]
    public class GeometryDrawingExtension : MarkupExtension
    {
        public string Name { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            string path;
            switch (Name)
            {
                case "Accept":
                case "StackedApply":
                    path = "M 2,8 L 6,12 L 14,4";
                    break;
                case "X":
                    path = "M 3,3 L 13,13 M 13,3 L 3,13";
                    break;
                default:
                    return null;
            }
            var pen = new Pen((Brush)UnifiedUIStyle.GetResource("MapsTextForeground"), 2);
            return new GeometryDrawing(null, pen, Geometry.Parse(path));
        }
    }
}
