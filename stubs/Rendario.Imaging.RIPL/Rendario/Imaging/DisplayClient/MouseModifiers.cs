// Stand-in for the display client's modifier keys of a mouse binding.
using System;

namespace Rendario.Imaging.DisplayClient
{
    [Flags]
    public enum MouseModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4
    }
}
