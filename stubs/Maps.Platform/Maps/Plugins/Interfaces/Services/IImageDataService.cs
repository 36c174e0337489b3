// Stand-in for the plug-in framework's image data service: where a layer's image lies and drawing it to a file.
using System;
using System.Drawing;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IImageDataService
    {
        string GetImagePath(Guid layerGuid);

        /// <summary>Draws the layer's image (or the given region of it, null for all) into a file.</summary>
        void DrawPyramidToFile(Guid layerGuid, string filePath, Rectangle? region, Rendario.Applications.Perseus.Project.ImageFormat format);
    }
}
