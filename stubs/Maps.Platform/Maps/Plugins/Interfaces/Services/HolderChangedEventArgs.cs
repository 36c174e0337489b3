// Stand-in for the plug-in framework's notice that the project's holder changed.
using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class HolderChangedEventArgs : EventArgs
    {
        public HolderChangedEventArgs(HolderLayer holder)
        {
            Holder = holder;
        }

        public HolderLayer Holder { get; }
    }
}
