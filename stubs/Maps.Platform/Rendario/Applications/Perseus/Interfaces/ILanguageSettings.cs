// Stand-in for the application core's language settings.
namespace Rendario.Applications.Perseus.Interfaces
{
    public interface ILanguageSettings
    {
        string Language { get; set; }

        bool EditTranslationsEnabled { get; set; }

        bool HotKeysEnabled { get; set; }
    }
}
