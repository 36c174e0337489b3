// Stand-in for the application core's event arguments of a change of the microscope's horizontal field width.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class HfwChangedEventArgs : EventArgs
    {
    }
}
