// The XML namespaces under which the views name this library's controls, markup extensions and attached properties,
// and where WPF finds the default templates of its custom controls (Themes/Generic.xaml).
using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://Rendario.schemas.com/2010/UIThemes", "UnifiedUI.Theme")]
[assembly: XmlnsDefinition("http://Rendario.schemas.com/2010/UnifiedUIAssets", "UnifiedUI.Assets")]
[assembly: XmlnsDefinition("http://Rendario.schemas.com/2010/UnifiedUtils", "UnifiedUI.Utils")]
[assembly: XmlnsDefinition("http://Rendario.schemas.com/2010/UnifiedUtils", "UnifiedUI.Assets")]
[assembly: XmlnsDefinition("http://Rendario.schemas.com/2013/UIUnifiedControls", "UnifiedUI.Controls")]
[assembly: XmlnsDefinition("http://Rendario.schemas.com/2013/UIUnifiedAssets", "UnifiedUI.Assets")]
