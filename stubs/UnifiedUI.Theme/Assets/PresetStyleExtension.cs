// Stand-in for the unified UI preset style markup extension {ua:PresetStyle Type=..., Shape=..., Mode=..., Level=...}:
// a style for the element it is set on, based on Parent, whose background is the theme's brush for Type
// (e.g. MapsAccent -> MapsAccentBrush).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using UnifiedUI.Theme;

namespace UnifiedUI.Assets
{
    [MarkupExtensionReturnType(typeof(Style))]
    public class PresetStyleExtension : MarkupExtension
    {
        public string Type { get; set; }

        public string Shape { get; set; }

        public string Mode { get; set; }

        public int Level { get; set; }

        public Style Parent { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            System.Type targetType = target?.TargetObject is FrameworkElement element ? element.GetType() : typeof(FrameworkElement);
            var style = new Style(targetType, Parent);
            if (UnifiedUIStyle.GetResource(Type + "Brush") is Brush background)
            {
                style.Setters.Add(new Setter(Control.BackgroundProperty, background));
            }
            return style;
        }
    }
}
