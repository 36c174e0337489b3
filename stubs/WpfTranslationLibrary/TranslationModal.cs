// Stand-in for the translation library's modal window base: a window centred on its owner, outside the task bar.
namespace WpfTranslationLibrary
{
    public class TranslationModal : TranslationWindowBase
    {
        public TranslationModal()
        {
            ShowInTaskbar = false;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }
    }
}
