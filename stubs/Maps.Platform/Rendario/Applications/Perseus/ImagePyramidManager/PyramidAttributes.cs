// Stand-in for the application core's description of a layer's image: the stand-in keeps 32 bit colour tiles and
// shows each colour component as a channel of 8 bit grey levels, whose range and colour map can be changed.
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    public class PyramidAttributes : IImagePyramidAttributes
    {
        private readonly IMultiChannelVisibleLayer layer;

        public PyramidAttributes(IMultiChannelVisibleLayer layer)
        {
            this.layer = layer;
        }

        /// <summary>Raised by no stand-in pyramid: stored pyramids do not change.</summary>
        public event EventHandler Changed
        {
            add { }
            remove { }
        }

        public System.Windows.Media.PixelFormat DiskPixelFormat => System.Windows.Media.PixelFormats.Bgra32;

        public bool CanChangeMinMax => layer.ChannelDefinitions.Count > 0;

        public bool CanApplyColorMaps => layer.ChannelDefinitions.Count > 0;

        public void Dispose()
        {
        }
    }
}
