// Stand-in for the plug-in framework's dispatcher service: runs delegates on the synchronization context of
// the thread that created it (the UI thread in the program), or in place when that thread has none.
using System;
using System.Threading;

namespace Maps.Plugins.Interfaces.Services
{
    public class DispatcherService : IDispatcherService
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public void Invoke(Action action) => Invoke((System.Delegate)action);

        public void Invoke(System.Delegate method, params object[] args)
        {
            if (context == null || context == SynchronizationContext.Current)
            {
                method.DynamicInvoke(args);
                return;
            }
            Exception error = null;
            context.Send(_ =>
            {
                try { method.DynamicInvoke(args); }
                catch (Exception e) { error = e; }
            }, null);
            if (error != null)
            {
                throw error;
            }
        }

        public void BeginInvoke(Action action) => BeginInvoke((System.Delegate)action);

        public void BeginInvoke(System.Delegate method, params object[] args)
        {
            if (context == null)
            {
                method.DynamicInvoke(args);
                return;
            }
            context.Post(_ => method.DynamicInvoke(args), null);
        }
    }
}
