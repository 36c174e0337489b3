// Stand-in for the plug-in framework's view model of a non-modal window: Close (or CloseCommand) raises Closing
// for the window to close itself; the window then calls SetClosed, which raises Closed.
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.ViewModels;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs
{
    public class WindowViewModelBase : ViewModelBase, IWindowViewModelBase
    {
        public WindowViewModelBase()
        {
            CloseCommand = new MapsCommand(_ => Close(), nameof(CloseCommand), false);
        }

        public event EventHandler Closing;

        public event EventHandler Closed;

        public string Title
        {
            get => Get<string>();
            set => Set(value);
        }

        public virtual bool IsModal
        {
            get => Get<bool>();
            set => Set(value);
        }

        public virtual bool AllowClosing => true;

        public bool IsClosing { get; private set; }

        public IMapsCommand CloseCommand { get; }

        public void Close()
        {
            if (!IsClosing)
            {
                IsClosing = true;
                Closing?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetClosed()
        {
            IsClosing = true;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
