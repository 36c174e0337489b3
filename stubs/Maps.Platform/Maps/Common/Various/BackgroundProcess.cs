// Stand-in for the plug-in framework's background process: runs its work (RunInternal) on a thread of its own or the caller's, reports start, progress and finish, keeps a failure and can be cancelled.
using System;
using System.Threading;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Common.Various
{
    public abstract class BackgroundProcess : IBackgroundProcess, IDisposable
    {
        private readonly bool runInBackground;
        private volatile bool cancelled;

        protected BackgroundProcess(bool runInBackground)
        {
            this.runInBackground = runInBackground;
        }

        public event EventHandler Started;

        public event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;

        public event EventHandler<BackgroundProcessFinishedEventArgs> Finished;

        public bool Cancelled => cancelled;

        /// <summary>What the work failed with, or null.</summary>
        public Exception Exception { get; protected set; }

        public void Run()
        {
            if (runInBackground)
            {
                new Thread(Execute) { IsBackground = true, Name = GetType().Name }.Start();
            }
            else
            {
                Execute();
            }
        }

        /// <summary>Asks the work to stop; it reads Cancelled.</summary>
        public void Cancel()
        {
            cancelled = true;
        }

        public void Dispose()
        {
            Cancel();
        }

        protected abstract void RunInternal();

        protected void OnProgressChanged(double percentage)
        {
            ProgressChanged?.Invoke(this, new BackgroundProcessProgressChangedEventArgs((int)Math.Round(percentage)));
        }

        private void Execute()
        {
            Started?.Invoke(this, EventArgs.Empty);
            try
            {
                RunInternal();
            }
            catch (Exception exception)
            {
                Exception = exception;
            }
            finally
            {
                Finished?.Invoke(this, new BackgroundProcessFinishedEventArgs(Cancelled, Exception));
            }
        }
    }
}
