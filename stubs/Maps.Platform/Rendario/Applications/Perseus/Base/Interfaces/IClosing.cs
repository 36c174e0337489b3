// Stand-in for the application core's interface of a view model whose view can be asked to close.
using System;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    public interface IClosing
    {
        event EventHandler Closing;

        bool IsClosing { get; }
    }
}
