// Stand-in for the plug-in framework's system lock: counts holds, is locked while any is held, and reports each
// change between locked and free.
using System;
using System.Threading;

namespace Maps.Plugins.Interfaces.Services
{
    public class SystemLockService : ISystemLockService
    {
        private int holds;

        public bool IsLocked => Volatile.Read(ref holds) > 0;

        public event EventHandler IsLockedChanged;

        public IDisposable Lock()
        {
            if (Interlocked.Increment(ref holds) == 1)
            {
                IsLockedChanged?.Invoke(this, EventArgs.Empty);
            }
            return new Hold(this);
        }

        private void Release()
        {
            if (Interlocked.Decrement(ref holds) == 0)
            {
                IsLockedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private class Hold : IDisposable
        {
            private SystemLockService owner;

            public Hold(SystemLockService owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref owner, null)?.Release();
            }
        }
    }
}
