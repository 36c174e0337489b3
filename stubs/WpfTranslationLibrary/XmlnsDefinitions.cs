// Puts the translation markup extensions into the WPF presentation XML namespace, so that views write {Loc key}.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "WPFTranslationLibrary.MarkupExtensions")]
