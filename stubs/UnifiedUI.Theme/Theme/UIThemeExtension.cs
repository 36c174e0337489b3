// Stand-in for the theme markup extension {ut:UITheme Name=..., Key=...}: the theme's resource for Key (there is one
// theme, so Name chooses nothing).
using System;
using System.Windows.Markup;

namespace UnifiedUI.Theme
{
    [MarkupExtensionReturnType(typeof(object))]
    public class UIThemeExtension : MarkupExtension
    {
        public string Name { get; set; }

        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return UnifiedUIStyle.GetResource(Key);
        }
    }
}
