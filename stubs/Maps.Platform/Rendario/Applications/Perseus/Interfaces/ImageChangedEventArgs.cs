// Stand-in for the application core's event arguments of a change of an image pyramid's image.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ImageChangedEventArgs : EventArgs
    {
    }
}
