// Stand-in for the translation library's window base: a window that can centre itself.
using System.Windows;

namespace WpfTranslationLibrary
{
    public class TranslationWindowBase : Window
    {
        /// <summary>Centres the window on its owner, or on the screen's work area if it has none.</summary>
        public void CenterWindow()
        {
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            if (IsLoaded)
            {
                Rect area = Owner != null ? new Rect(Owner.Left, Owner.Top, Owner.ActualWidth, Owner.ActualHeight) : SystemParameters.WorkArea;
                Left = area.Left + (area.Width - ActualWidth) / 2;
                Top = area.Top + (area.Height - ActualHeight) / 2;
            }
        }
    }
}
