// Stand-in for the plug-in framework's asynchronous command: runs its task, and cannot run again until it ends.
// CanExecuteChanged is raised on the application's dispatcher.
using System;
using System.Threading.Tasks;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Interfaces
{
    public class MapsAsyncCommand : IMapsAsyncCommand
    {
        private readonly Func<object, Task> execute;
        private readonly Func<bool> canExecute;

        public MapsAsyncCommand(Func<Task> execute, Func<bool> canExecute = null, string name = null)
            : this(_ => execute(), canExecute, name)
        {
        }

        public MapsAsyncCommand(Action<object> execute, string name = null)
            : this(parameter => Task.Run(() => execute(parameter)), null, name)
        {
        }

        private MapsAsyncCommand(Func<object, Task> execute, Func<bool> canExecute, string name)
        {
            this.execute = execute;
            this.canExecute = canExecute;
            Name = name;
        }

        public string Name { get; }

        public bool IsExecuting { get; private set; }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return !IsExecuting && (canExecute == null || canExecute());
        }

        public async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }

        public async Task ExecuteAsync(object parameter)
        {
            if (!CanExecute(parameter))
            {
                return;
            }
            IsExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                await execute(parameter);
            }
            finally
            {
                IsExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged()
        {
            // A button reads CanExecute on the UI thread: a raise from another thread goes to the application's dispatcher.
            IDispatcherService dispatcher = MapsServices.GetService<IDispatcherService>();
            if (dispatcher != null)
            {
                dispatcher.Invoke(new Action(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty)));
                return;
            }
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
