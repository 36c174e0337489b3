// Stand-in for the application core's non-blocking lock: Lock succeeds only when nobody holds it.
using System.Threading;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class SimpleLock
    {
        private int locked;

        public bool Lock()
        {
            return Interlocked.CompareExchange(ref locked, 1, 0) == 0;
        }

        public void Unlock()
        {
            Interlocked.Exchange(ref locked, 0);
        }
    }
}
