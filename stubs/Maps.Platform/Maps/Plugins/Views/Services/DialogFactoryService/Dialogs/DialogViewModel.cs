// Stand-in for the plug-in framework's dialog view model: keeps title and answer, is shown through the dialog
// service and raises Closing and Closed once when it closes.
using System;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs
{
    public class DialogViewModel : ViewModelBase, IDialogViewModel
    {
        public DialogViewModel()
        {
            IsModal = true;
        }

        public event EventHandler Closing;

        public event EventHandler Closed;

        public string Title
        {
            get => Get<string>();
            set => Set(value);
        }

        public Result Result
        {
            get => Get<Result>();
            set => Set(value);
        }

        public bool IsModal
        {
            get => Get<bool>();
            set => Set(value);
        }

        public bool IsClosed
        {
            get => Get<bool>();
            private set => Set(value);
        }

        /// <summary>Shows the dialog through the registered dialog service and returns the answer.</summary>
        public virtual Result ShowDialog()
        {
            IsClosed = false;
            MapsServices.GetService<IDialogService>().ShowCustomDialog(this);
            return Result;
        }

        public virtual void Close()
        {
            if (IsClosed)
            {
                return;
            }
            Closing?.Invoke(this, EventArgs.Empty);
            IsClosed = true;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
