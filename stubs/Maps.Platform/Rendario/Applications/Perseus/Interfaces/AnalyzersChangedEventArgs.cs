// Stand-in for the application core's event arguments telling which channel's image analyzers changed.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class AnalyzersChangedEventArgs : EventArgs
    {
        public AnalyzersChangedEventArgs(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
    }
}
