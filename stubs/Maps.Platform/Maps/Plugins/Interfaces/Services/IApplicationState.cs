// Stand-in for the plug-in framework's application state: the layouts it shows, its begin and finish, and its
// requests to move on, go back or cancel.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IApplicationState
    {
        IList<ILayout> Layouts { get; }

        event EventHandler Next;

        event EventHandler Prev;

        event EventHandler Cancel;

        void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo);

        void OnFinish(bool isUndo);
    }
}
