// Stand-in for the translation markup extension {LocTranslate key}: the same as {Loc key}.
namespace WPFTranslationLibrary.MarkupExtensions
{
    public class LocTranslateExtension : LocExtension
    {
        public LocTranslateExtension()
        {
        }

        public LocTranslateExtension(string key)
            : base(key)
        {
        }
    }
}
