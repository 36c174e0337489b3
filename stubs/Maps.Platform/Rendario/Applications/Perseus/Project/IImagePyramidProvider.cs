// Stand-in for the application core's source of the image pyramids of layers, by layer Guid.
using System;
using Maps.Common.Pyramid;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public interface IImagePyramidProvider
    {
        event EventHandler<ImageChangedEventArgs> ImageChanged;

        /// <summary>The layer's pyramid, or null when it has none.</summary>
        ImagePyramid Get(Guid layerGuid);

        /// <summary>True while the layer's pyramid is being written.</summary>
        bool IsLocked(Guid layerGuid);
    }
}
