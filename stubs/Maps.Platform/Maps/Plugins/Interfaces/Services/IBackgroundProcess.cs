// Stand-in for the plug-in framework's background process: runs, reports progress, can be cancelled.
using System;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IBackgroundProcess : IDisposable
    {
        bool Cancelled { get; }

        event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;

        event EventHandler<BackgroundProcessFinishedEventArgs> Finished;

        void Run();

        void Cancel();
    }
}
