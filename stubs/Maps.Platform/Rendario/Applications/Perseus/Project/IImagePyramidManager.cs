// Stand-in for the application core's image pyramid manager: finds, opens and describes the pyramids of a project's layers.
using System;
using Maps.Common.Pyramid;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public interface IImagePyramidManager : IImagePyramidProvider
    {
        event EventHandler<PyramidChangedEventArgs> ImagePyramidAdded;

        event EventHandler ImagePyramidSuccessiveErrors;

        ImagePyramid.PyramidParameters GetPyramidParameters(Guid layerGuid);

        IImagePyramidAttributes GetPyramidAttributes(Guid layerGuid);

        string GetPyramidLocation(ImagePyramidLayer layer);

        void StopQueuedPyramidUpdates(TileLayer tileLayer);

        /// <summary>Forgets the pyramids opened so far, so they are found again in the current project.</summary>
        void InitializePyramids();
    }
}
