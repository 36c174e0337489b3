// Stand-in for the plug-in framework's layer locks: one lock per layer Guid, made when first asked for. A lock
// counts its holds; each hold covers some permissions, and disposing it releases them. Every change of a lock
// is reported by the lock and by the service.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerLockService : ILayerLockService
    {
        private readonly Dictionary<Guid, LayerLock> locks = new Dictionary<Guid, LayerLock>();

        public ILock this[Guid key]
        {
            get
            {
                lock (locks)
                {
                    if (!locks.TryGetValue(key, out LayerLock layerLock))
                    {
                        layerLock = new LayerLock(key);
                        layerLock.IsLockedChanged += (s, e) => LockChanged?.Invoke(this, e);
                        locks[key] = layerLock;
                    }
                    return layerLock;
                }
            }
        }

        public event EventHandler<LockChangedEventArgs> LockChanged;

        private class LayerLock : ILock
        {
            private readonly Guid key;
            private readonly List<Hold> holds = new List<Hold>();

            public LayerLock(Guid key)
            {
                this.key = key;
            }

            public bool IsLocked
            {
                get
                {
                    lock (holds)
                    {
                        return holds.Count > 0;
                    }
                }
            }

            public event EventHandler<LockChangedEventArgs> IsLockedChanged;

            public bool IsLockedFor(LayerPermission permission)
            {
                lock (holds)
                {
                    return holds.Any(h => (h.Permission & permission) != 0);
                }
            }

            public IDisposable Lock() => LockFor(LayerPermission.All);

            public IDisposable LockFor(LayerPermission permission)
            {
                var hold = new Hold(this, permission);
                lock (holds)
                {
                    holds.Add(hold);
                }
                IsLockedChanged?.Invoke(this, new LockChangedEventArgs(key, true));
                return hold;
            }

            private void Release(Hold hold)
            {
                bool locked;
                lock (holds)
                {
                    if (!holds.Remove(hold))
                    {
                        return;
                    }
                    locked = holds.Count > 0;
                }
                IsLockedChanged?.Invoke(this, new LockChangedEventArgs(key, locked));
            }

            private class Hold : IDisposable
            {
                private readonly LayerLock owner;

                public Hold(LayerLock owner, LayerPermission permission)
                {
                    this.owner = owner;
                    Permission = permission;
                }

                public LayerPermission Permission { get; }

                public void Dispose() => owner.Release(this);
            }
        }
    }
}
