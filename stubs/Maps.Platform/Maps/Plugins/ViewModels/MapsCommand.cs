// Stand-in for the plug-in framework's command: runs its delegate when its condition allows it; a condition that asks
// for its own re-evaluation while it is being re-evaluated is not asked again. CanExecuteChanged is raised on the
// application's dispatcher.
using System;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.ViewModels
{
    public class MapsCommand : IMapsCommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;
        private bool raisingCanExecuteChanged;

        public MapsCommand(Action<object> execute, string name = null, bool isLayerManipulationCommand = true)
            : this(execute, (Func<object, bool>)null, name, isLayerManipulationCommand)
        {
        }

        public MapsCommand(Action<object> execute, Func<bool> canExecute, string name = null, bool isLayerManipulationCommand = true)
            : this(execute, canExecute == null ? null : new Func<object, bool>(_ => canExecute()), name, isLayerManipulationCommand)
        {
        }

        public MapsCommand(Action<object> execute, Func<object, bool> canExecute, string name = null, bool isLayerManipulationCommand = true)
        {
            this.execute = execute;
            this.canExecute = canExecute;
            Name = name;
        }

        public string Name { get; }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                execute(parameter);
            }
        }

        public void RaiseCanExecuteChanged()
        {
            // A button reads CanExecute on the UI thread: a raise from another thread goes to the application's dispatcher.
            IDispatcherService dispatcher = MapsServices.GetService<IDispatcherService>();
            if (dispatcher != null)
            {
                dispatcher.Invoke(new Action(RaiseCanExecuteChangedHere));
                return;
            }
            RaiseCanExecuteChangedHere();
        }

        private void RaiseCanExecuteChangedHere()
        {
            if (raisingCanExecuteChanged)
            {
                return;
            }
            raisingCanExecuteChanged = true;
            try
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                raisingCanExecuteChanged = false;
            }
        }
    }
}
