// Stand-in for the translation library's view model: no translation tables, so a key translates to itself
// (with its arguments filled in); the language is the current UI culture.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace WpfTranslationLibrary
{
    public class TranslationViewModel : Maps.Plugins.Interfaces.Services.ITranslationService
    {
        public string Language => Thread.CurrentThread.CurrentUICulture.Name;

        public bool EditTranslationsEnabled { get; set; }

        public bool HotKeysEnabled { get; set; }

        public static string Translate(string key)
        {
            return key;
        }

        string Maps.Plugins.Interfaces.Services.ITranslationService.Translate(string key, params object[] args)
        {
            return args == null || args.Length == 0 ? key : string.Format(key, args);
        }

        public List<string> GetCultureOptions()
        {
            return new[] { "en-US", "de-DE", "fr-FR", "ja-JP", "zh-CN" }.ToList();
        }

        public void SetLanguage(string language)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
        }
    }
}
