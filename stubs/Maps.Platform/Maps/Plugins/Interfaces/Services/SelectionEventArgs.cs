// Stand-in for the plug-in framework's notice of a new selection mode.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class SelectionEventArgs : EventArgs
    {
        public SelectionEventArgs(SelectionMode selectionMode)
        {
            SelectionMode = selectionMode;
        }

        public SelectionMode SelectionMode { get; }
    }
}
