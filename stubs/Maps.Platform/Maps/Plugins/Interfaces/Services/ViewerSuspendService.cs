// Stand-in for the plug-in framework's viewer drawing suspension: counts nested holds, and reports when drawing
// is suspended and when it may resume.
using System;
using System.Threading;

namespace Maps.Plugins.Interfaces.Services
{
    public class ViewerSuspendService : IViewerSuspendService
    {
        private int holds;

        public event EventHandler IsDrawingSuspendedChanged;

        public IDisposable SuspendDrawing(string reason)
        {
            if (Interlocked.Increment(ref holds) == 1)
            {
                IsDrawingSuspendedChanged?.Invoke(this, EventArgs.Empty);
            }
            return new Hold(this);
        }

        private class Hold : IDisposable
        {
            private ViewerSuspendService owner;

            public Hold(ViewerSuspendService owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                ViewerSuspendService service = Interlocked.Exchange(ref owner, null);
                if (service != null && Interlocked.Decrement(ref service.holds) == 0)
                {
                    service.IsDrawingSuspendedChanged?.Invoke(service, EventArgs.Empty);
                }
            }
        }
    }
}
