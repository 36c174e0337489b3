// Stand-in for the plug-in framework's event arguments of a finished background process.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class BackgroundProcessFinishedEventArgs : EventArgs
    {
        public BackgroundProcessFinishedEventArgs(bool cancelled, Exception exception)
        {
            Cancelled = cancelled;
            Exception = exception;
        }

        public bool Cancelled { get; }

        public Exception Exception { get; }
    }
}
