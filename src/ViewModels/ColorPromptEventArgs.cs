/*
 * Color and PromptResult are both settable, so one instance can carry values both ways.
 */
using System;
using System.Windows.Media;

namespace Maps.UI.ViewModels
{
    public class ColorPromptEventArgs : EventArgs
    {
        public Color Color { get; set; }
        public PromptResult Result { get; set; }
    }
}
