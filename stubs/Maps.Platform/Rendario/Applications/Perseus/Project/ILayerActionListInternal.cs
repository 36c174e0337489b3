// Stand-in for the application core's layer action list as the panel sees it: it filters the layers it shows.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayerActionListInternal : ILayerActionList
    {
        event EventHandler FilterChanged;

        bool Filter(ILayer layer);
    }
}
