// Stand-in for the application core's description of a stored pyramid: the stand-in stores 32 bit colour tiles, which take no grey levels or colour maps.
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    public class PyramidAttributes : IImagePyramidAttributes
    {
        /// <summary>Raised by no stand-in pyramid: stored pyramids do not change.</summary>
        public event EventHandler Changed
        {
            add { }
            remove { }
        }

        public System.Windows.Media.PixelFormat DiskPixelFormat => System.Windows.Media.PixelFormats.Bgra32;

        public bool CanChangeMinMax => false;

        public bool CanApplyColorMaps => false;

        public void Dispose()
        {
        }
    }
}
