using System;
using System.Windows;
using System.Windows.Threading;
using WpfTranslationLibrary;

namespace Maps.UI.Views
{
    /// <summary>
    /// Base for notification windows whose visibility and redraw must take effect at once, not on a
    /// later dispatcher pass.
    /// </summary>
    public class NotificationWindowBase : TranslationWindowBase
    {
        /// <summary>
        /// This method forces this window to render. This is useful for window updates
        /// that need to happen synchronous.
        /// </summary>
        public void Refresh()
        {
            // Invoking an empty delegate at Render priority blocks until pending work at that
            // priority or higher, including layout and render, has run.
            Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
        }

        /// <summary>
        /// Sets the visibility of this window.
        /// </summary>
        /// <param name="visible"></param>
        public void SetVisible(bool visible)
        {
            // Hiding needs no refresh, so the method returns early.
            if (visible == false)
            {
                if (IsVisible == true)
                    Hide();

                return;
            }
            else
            {
                if (IsVisible == false)
                    Show();

                // A refresh is forced even when the window was already shown, so content changed
                // since then is drawn before the caller continues.
                Refresh();
            }
        }
    }
}
