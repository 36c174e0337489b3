// Stand-in for the application core's event arguments of the end of a project load.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectLoadEndEventArgs : EventArgs
    {
    }
}
