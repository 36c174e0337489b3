// Stand-in for the display client's mouse buttons of a binding; DoubleClick marks the second press of a double click.
using System;

namespace Rendario.Imaging.DisplayClient
{
    [Flags]
    public enum MouseButtons
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 4,
        DoubleClick = 8
    }
}
