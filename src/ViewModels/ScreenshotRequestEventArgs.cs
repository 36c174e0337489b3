/*
 * Bitmap stays null until a handler sets it; OnRequestScreenshot returns whatever is there after
 * raising the event.
 */
using System;
using System.Drawing;

namespace Maps.UI.ViewModels
{
    public class ScreenshotRequestEventArgs : EventArgs
    {
        public Bitmap Bitmap { get; set; }
    }
}
