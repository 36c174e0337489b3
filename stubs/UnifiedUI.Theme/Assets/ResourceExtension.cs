// Stand-in for the unified UI resource markup extension {ua:Resource ResourceId=...}: gives the theme's resource
// with that key, or null if the theme has none.
using System;
using System.Windows.Markup;
using UnifiedUI.Theme;

namespace UnifiedUI.Assets
{
    [MarkupExtensionReturnType(typeof(object))]
    public class ResourceExtension : MarkupExtension
    {
        public ResourceExtension()
        {
        }

        public ResourceExtension(string resourceId)
        {
            ResourceId = resourceId;
        }

        [ConstructorArgument("resourceId")]
        public string ResourceId { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return UnifiedUIStyle.GetResource(ResourceId);
        }
    }
}
