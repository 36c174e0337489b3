// Stand-in for the translation markup extension {Loc key}: the key's translation (without translation tables, the key).
using System;
using System.Windows.Markup;
using WpfTranslationLibrary;

namespace WPFTranslationLibrary.MarkupExtensions
{
    [MarkupExtensionReturnType(typeof(string))]
    public class LocExtension : MarkupExtension
    {
        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return TranslationViewModel.Translate(Key);
        }
    }
}
