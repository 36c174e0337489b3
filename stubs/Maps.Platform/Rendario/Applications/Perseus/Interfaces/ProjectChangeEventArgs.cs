// Stand-in for the application core's event arguments of the project watcher's project change.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectChangeEventArgs : EventArgs
    {
    }
}
