// Stand-in for the plug-in framework's lock of one key: counted holds, each for some permissions.
using System;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILock
    {
        bool IsLocked { get; }

        event EventHandler<LockChangedEventArgs> IsLockedChanged;

        bool IsLockedFor(LayerPermission permission);

        /// <summary>Takes a hold on every permission; disposing the result releases it.</summary>
        IDisposable Lock();

        /// <summary>Takes a hold on the given permissions; disposing the result releases it.</summary>
        IDisposable LockFor(LayerPermission permission);
    }
}
