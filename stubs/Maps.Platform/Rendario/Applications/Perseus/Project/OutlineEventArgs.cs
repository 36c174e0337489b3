// Stand-in for the application core's notice that the outline color of a tile set changed.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class OutlineEventArgs : EventArgs
    {
    }
}
