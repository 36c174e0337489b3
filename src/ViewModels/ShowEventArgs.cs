/*
 * Passes along the view model that asks for a window; some OnRequestShow helpers in ViewModelBase
 * default it to null.
 */
using System;

namespace Maps.UI.ViewModels
{
    public class ShowEventArgs : EventArgs
    {
        public ShowEventArgs(object requestingViewModel)
        {
            RequestingViewModel = requestingViewModel;
        }

        public object RequestingViewModel { get; private set; }
    }
}
