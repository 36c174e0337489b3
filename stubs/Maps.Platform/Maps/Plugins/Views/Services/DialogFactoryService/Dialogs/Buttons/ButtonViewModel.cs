// Stand-in for the plug-in framework's dialog button: a labelled command; a started timer presses it once
// the time is up.
using System;
using System.Threading;
using System.Windows.Input;
using Maps.Plugins.ViewModels;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.Buttons
{
    public class ButtonViewModel : ViewModelBase
    {
        private Timer timer;

        public ButtonViewModel(ICommand command)
        {
            Command = command;
            IsEnabled = true;
        }

        public ICommand Command { get; }

        public string Text
        {
            get => Get<string>();
            set => Set(value);
        }

        public bool IsDefault
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool IsCancel
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool IsEnabled
        {
            get => Get<bool>();
            set => Set(value);
        }

        public string ToolTip
        {
            get => Get<string>();
            set => Set(value);
        }

        public string AutomationId
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>Presses the button after the given time, unless it is disabled by then.</summary>
        public void StartTimer(TimeSpan time)
        {
            timer?.Dispose();
            timer = new Timer(_ => Press(), null, time, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Runs the command when the button is enabled and the command allows it.</summary>
        public void Press()
        {
            if (IsEnabled && Command.CanExecute(null))
            {
                Command.Execute(null);
            }
        }

        protected override void OnDispose(bool disposing)
        {
            timer?.Dispose();
            base.OnDispose(disposing);
        }
    }
}
