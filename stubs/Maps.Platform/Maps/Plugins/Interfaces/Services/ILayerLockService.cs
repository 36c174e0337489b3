// Stand-in for the plug-in framework's layer locks, one per layer Guid.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayerLockService
    {
        ILock this[Guid key] { get; }

        event EventHandler<LockChangedEventArgs> LockChanged;
    }
}
