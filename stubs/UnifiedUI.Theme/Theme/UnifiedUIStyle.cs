// Stand-in for the unified UI theme: hands out its resource dictionary (sizes, brushes, text styles, templates).
using System;
using System.Windows;

namespace UnifiedUI.Theme
{
    public static class UnifiedUIStyle
    {
        private static readonly Uri Source = new Uri("pack://application:,,,/UnifiedUI.Theme;component/Theme/UnifiedUIStyle.xaml", UriKind.Absolute);

        private static ResourceDictionary resources;

        /// <summary>A new copy of the theme dictionary, to merge into a window's or the application's resources.</summary>
        public static ResourceDictionary GetStyle()
        {
            return new ResourceDictionary { Source = Source };
        }

        /// <summary>The theme's resource for the key, or null if it has none.</summary>
        internal static object GetResource(object key)
        {
            resources = resources ?? GetStyle();
            return resources.Contains(key) ? resources[key] : null;
        }
    }
}
