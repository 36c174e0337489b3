// Stand-in for the plug-in framework's dialog model: a titled dialog that is shown, answered and closed.
using System;
using System.ComponentModel;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public interface IDialogViewModel : INotifyPropertyChanged
    {
        string Title { get; set; }

        Result Result { get; set; }

        bool IsModal { get; set; }

        bool IsClosed { get; }

        event EventHandler Closing;

        event EventHandler Closed;

        /// <summary>Shows the dialog through the dialog service; a modal one returns when it is answered.</summary>
        Result ShowDialog();

        void Close();
    }
}
