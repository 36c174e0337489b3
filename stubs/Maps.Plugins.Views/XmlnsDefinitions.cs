// The XML namespace under which views may name the plug-in framework's view controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://Rendario.schemas.com/2013/UIUnifiedPluginViews", "Maps.Plugins.Views")]
[assembly: XmlnsDefinition("http://Rendario.schemas.com/2013/UIUnifiedPluginViews", "Maps.Plugins.Views.Controls")]
