// Stand-in for the application core's description of a stored image pyramid: its pixel format and what can be adjusted.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public interface IImagePyramidAttributes : IDisposable
    {
        event EventHandler Changed;

        System.Windows.Media.PixelFormat DiskPixelFormat { get; }

        bool CanChangeMinMax { get; }

        bool CanApplyColorMaps { get; }
    }
}
