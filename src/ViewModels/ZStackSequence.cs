using System;

using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// States for switching Z-stack presentation mode
    /// </summary>
    internal class ZStackSequence : ApplicationStateSequence, IZStackSequence
    {
        #region Fields
        private MainWindowViewModel mainWindowViewModel;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ZStackSequence"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="mainWindowViewModel">The main window view model.</param>
        public ZStackSequence(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            // Set states
            this.mainWindowViewModel = mainWindowViewModel;
            // This sequence has exactly one state, the z-stack application state.
            States = new System.Collections.Generic.List<IApplicationState>
                {
                    new ZStackAppState(application, mainWindowViewModel)
                };
            // Control whether the mode can run, and when it opens by listening to the View model
            mainWindowViewModel.ZStackBrowserViewModel.PropertyChanged += ZStackBrowserViewModel_PropertyChanged;
            // This is a static event, so this instance stays referenced for the lifetime of the
            // subscription.
            ViewModelBase.RequestShowZStackBrowser += ViewModelBase_RequestShowZStackBrowser;
            // The initial start availability is taken from the open command, then re-evaluated on
            // every browser property change.
            SetCanStart(mainWindowViewModel.ZStackBrowserViewModel.OpenCommand.CanExecute(null));
        }
        #endregion

        #region Operations

        private void ZStackBrowserViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change re-evaluates availability, because it is not known which
            // properties affect CanExecute.
            SetCanStart(mainWindowViewModel.ZStackBrowserViewModel.OpenCommand.CanExecute(null));
        }

        private void ViewModelBase_RequestShowZStackBrowser(object sender, EventArgs e)
        {
            // A request to show the browser from anywhere starts this sequence.
            this.OnRequestStart(null);
        }
        #endregion
    }
}
