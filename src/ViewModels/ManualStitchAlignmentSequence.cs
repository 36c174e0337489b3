/*
 * Defines a sequence made of a pre-alignment state followed by the manual alignment state. It
 * starts that sequence each time ViewModelBase.RequestAlignTiles is raised, packing the event's
 * layer, selection, plane index and all-planes flag into ManualStitchAlignmentData.
 */
namespace Maps.UI.ViewModels
{
    using System.Collections.Generic;
    using Rendario.Applications.Perseus.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.UI.ApplicationStates;

    internal class ManualStitchAlignmentSequence : ApplicationStateSequence
    {
        public ManualStitchAlignmentSequence(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            States =
                new List<IApplicationState>
                {
                    new PreManualStitchAlignmentAppState    (application, mainWindowViewModel),
                    new ManualStitchAlignmentAppState       (application, mainWindowViewModel)
                };

            // RequestAlignTiles is static, so every constructed sequence adds its own handler and
            // each of them starts on a single request.
            ViewModelBase.RequestAlignTiles += ViewModelBase_RequestAlignTiles;
        }

        private void ViewModelBase_RequestAlignTiles(object sender, AlignTilesEventArgs e)
        {
            OnRequestStart(new ManualStitchAlignmentData(e.TileLayer, e.Selection, e.PlaneIndex, e.UseAllPlanes));
        }
    }
}
