// Stand-in for the plug-in framework's UI-thread dispatcher interface.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IDispatcherService
    {
        void Invoke(Action action);

        void Invoke(System.Delegate method, params object[] args);

        void BeginInvoke(Action action);

        void BeginInvoke(System.Delegate method, params object[] args);
    }
}
