// Stand-in for the plug-in framework's translation service interface.
namespace Maps.Plugins.Interfaces.Services
{
    public interface ITranslationService
    {
        string Translate(string key, params object[] args);
    }
}
