// Stand-in for the plug-in framework's notice that the lock of a key (a layer Guid) changed.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class LockChangedEventArgs : EventArgs
    {
        public LockChangedEventArgs(Guid key, bool isLocked)
        {
            Key = key;
            IsLocked = isLocked;
        }

        public Guid Key { get; }

        public bool IsLocked { get; }
    }
}
