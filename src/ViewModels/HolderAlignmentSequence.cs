/*
 * Sequence of a single HolderAlignmentAppState that starts whenever ViewModelBase raises its
 * static ShowHolderAlignment event.
 */
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;

namespace Maps.UI.ViewModels
{
    internal class HolderAlignmentSequence : ApplicationStateSequence
    {
        public HolderAlignmentSequence(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            States = new List<IApplicationState>() { new HolderAlignmentAppState(application, mainWindowViewModel) };
            // The event is static, so any view model can start holder alignment without holding a
            // reference to this sequence.
            ViewModelBase.ShowHolderAlignment += ViewModelBase_ShowHolderAlignment;
        }

        private void ViewModelBase_ShowHolderAlignment(object sender, EventArgs e)
        {
            // Starts the sequence without passing any application data.
            OnRequestStart(null);
        }
    }
}
