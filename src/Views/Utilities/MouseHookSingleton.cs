/*
 * Holds one MouseHook, created on the first read of MouseHook and returned on every later read.
 */
using Maps.UI.Views;

namespace Maps.UI.Views.Utilities
{
    public class MouseHookSingleton
    {
        private static MouseHook mouseHook = null;

        public static MouseHook MouseHook
        {
            get
            {
                if (mouseHook == null)
                {
                    mouseHook = new MouseHook();
                }
                return mouseHook;
            }
        }
    }
}
