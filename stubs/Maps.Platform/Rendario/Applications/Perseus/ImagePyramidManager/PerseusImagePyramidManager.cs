// Stand-in for the application core's image pyramid manager: a layer's pyramid lies in the Pyramid folder of the layer's folder in the project (parameters in pyramid.xml, tiles in data); it opens them read-only and describes them. It builds a tile set's pyramid of each channel (in Pyramid_<channel>) from its tiles' images once they are acquired.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Maps.Common.Pyramid;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    public class PerseusImagePyramidManager : IImagePyramidManager
    {
        private const string ParametersFileName = "pyramid.xml";
        private const long TileCacheBytes = 64L * 1024 * 1024;
        private const int ReadSize = 512;
        private readonly Func<PerseusProject> currentProject;
        private readonly Dictionary<Guid, ImagePyramid> pyramids = new Dictionary<Guid, ImagePyramid>();
        private readonly Dictionary<Guid, ImagePyramid.PyramidParameters> parameters = new Dictionary<Guid, ImagePyramid.PyramidParameters>();
        private readonly List<PerseusTileImageProvider> providers = new List<PerseusTileImageProvider>();

        public PerseusImagePyramidManager(Func<PerseusProject> currentProject)
        {
            this.currentProject = currentProject;
        }

        /// <summary>Raised by no stand-in: stored pyramids do not change.</summary>
        public event EventHandler<ImageChangedEventArgs> ImageChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Raised by no stand-in: it builds a tile set's pyramids (WriteTileLayerPyramids) in the acquisition or copy that
        /// makes them and reads a pyramid from the layer's folder when first asked; GetPyramidAttributes answers for a layer
        /// of channels before its pyramid exists, so no caller waits for this event.
        /// </summary>
        public event EventHandler<PyramidChangedEventArgs> ImagePyramidAdded
        {
            add { }
            remove { }
        }

        public event EventHandler ImagePyramidSuccessiveErrors
        {
            add { }
            remove { }
        }

        /// <summary>A pyramid's folder; channelIndex -1 is the layer's own pyramid, otherwise that channel's.</summary>
        public static string GetPyramidLocation(PerseusProject project, ILayer layer, int channelIndex)
        {
            return Location(project.FileSystemLocation, layer.ProjectFileSystemPath, channelIndex);
        }

        /// <summary>Writes a tile set's pyramid of each channel: its tiles' images of the display plane, placed as the stitching places them.</summary>
        public static void WriteTileLayerPyramids(TileLayer tileLayer, string projectFolder)
        {
            Size tileSize = new Size(1024, 1024);
            for (int channel = 0; channel < Math.Max(1, tileLayer.ChannelDefinitions.Count); channel++)
            {
                string location = Location(projectFolder, tileLayer.ProjectFileSystemPath, channel);
                using (Bitmap image = TileComposer.Compose(tileLayer, projectFolder, channel, tileLayer.DisplayPlane, 0))
                using (var provider = new PerseusTileImageProvider(Path.Combine(location, "data"), tileSize, ImagePyramid.DefaultTilePathTemplate, 0, false))
                {
                    var pyramid = new ImagePyramid(tileSize, Point.Empty, image.Size, provider) { PhysicalSize = new SizeLength(tileLayer.TotalHfw, tileLayer.TotalVfw) };
                    pyramid.DrawImage(image, new Rectangle(Point.Empty, image.Size));
                    WritePyramidParameters(location, pyramid);
                }
            }
        }

        public static void WritePyramidParameters(string location, ImagePyramid pyramid)
        {
            ImagePyramid.PyramidParameters values = pyramid.Parameters;
            XElement element = new XElement("Pyramid",
                new XAttribute("Width", values.ImageSize.Width),
                new XAttribute("Height", values.ImageSize.Height),
                new XAttribute("TileWidth", values.TileSize.Width),
                new XAttribute("TileHeight", values.TileSize.Height));
            if (values.PhysicalSize != null)
            {
                element.Add(new XAttribute("PhysicalWidth", values.PhysicalSize.Width.RawValue), new XAttribute("PhysicalHeight", values.PhysicalSize.Height.RawValue));
            }
            Directory.CreateDirectory(location);
            element.Save(Path.Combine(location, ParametersFileName));
        }

        public ImagePyramid Get(Guid layerGuid)
        {
            lock (pyramids)
            {
                if (pyramids.TryGetValue(layerGuid, out ImagePyramid open))
                {
                    return open;
                }
                string location = LocationOf(layerGuid);
                ImagePyramid.PyramidParameters values = location == null ? null : ReadParameters(location);
                if (values == null)
                {
                    return null;
                }
                PerseusTileImageProvider provider = new PerseusTileImageProvider(Path.Combine(location, "data"), values.TileSize, ImagePyramid.DefaultTilePathTemplate, TileCacheBytes, true);
                providers.Add(provider);
                ImagePyramid pyramid = new ImagePyramid(values.TileSize, Point.Empty, values.ImageSize, provider) { PhysicalSize = values.PhysicalSize };
                pyramids[layerGuid] = pyramid;
                return pyramid;
            }
        }

        /// <summary>The stand-in writes no pyramid in the background, so none is locked.</summary>
        public bool IsLocked(Guid layerGuid)
        {
            return false;
        }

        /// <summary>The layer's recorded parameters, one shared object a layer; null when it has no pyramid.</summary>
        public ImagePyramid.PyramidParameters GetPyramidParameters(Guid layerGuid)
        {
            lock (pyramids)
            {
                if (!parameters.TryGetValue(layerGuid, out ImagePyramid.PyramidParameters values))
                {
                    string location = LocationOf(layerGuid);
                    values = location == null ? null : ReadParameters(location);
                    if (values != null)
                    {
                        parameters[layerGuid] = values;
                    }
                }
                return values;
            }
        }

        /// <summary>
        /// Describes a layer made of channels; a layer that holds an image and has no channels yet gets them from
        /// its pixels: one grey channel, or red, green and blue ones for a colour image.
        /// </summary>
        public IImagePyramidAttributes GetPyramidAttributes(Guid layerGuid)
        {
            if (!(currentProject()?.FindLayer(layerGuid) is IMultiChannelVisibleLayer layer))
            {
                return null;
            }
            if (layer.ChannelDefinitions.Count == 0)
            {
                using (Bitmap image = ReadImage(layerGuid))
                {
                    if (image != null)
                    {
                        ChannelDefinition.AddComponentChannels(layer, IsGrey(image));
                    }
                }
            }
            return new PyramidAttributes(layer);
        }

        /// <summary>The image of a layer (its file or its pyramid), at most ReadSize pixels wide and high; null without one.</summary>
        public Bitmap ReadImage(Guid layerGuid)
        {
            ILayer layer = currentProject()?.FindLayer(layerGuid);
            if (layer is ImageLayer imageLayer)
            {
                return imageLayer.Image == null ? null : new Bitmap(imageLayer.Image, Reduced(imageLayer.Image.Size));
            }
            ImagePyramid pyramid = layer == null ? null : Get(layerGuid);
            if (pyramid == null)
            {
                return null;
            }
            Size size = Reduced(pyramid.ImageSize);
            Bitmap reduced = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(reduced))
            {
                pyramid.Paint(new Rectangle(Point.Empty, pyramid.ImageSize), new[] { new PointF(0, 0), new PointF(size.Width, 0), new PointF(0, size.Height) }, graphics, null, true, false);
            }
            return reduced;
        }

        public string GetPyramidLocation(ImagePyramidLayer layer)
        {
            return Location(currentProject()?.FileSystemLocation, layer.ProjectFileSystemPath, -1);
        }

        /// <summary>The stand-in queues no pyramid updates, so there is nothing to stop.</summary>
        public void StopQueuedPyramidUpdates(TileLayer tileLayer)
        {
        }

        public void InitializePyramids()
        {
            lock (pyramids)
            {
                providers.ForEach(provider => provider.Dispose());
                providers.Clear();
                pyramids.Clear();
                parameters.Clear();
            }
        }

        internal static Size Reduced(Size size)
        {
            double scale = Math.Min(1.0, (double)ReadSize / Math.Max(size.Width, size.Height));
            return new Size(Math.Max(1, (int)(size.Width * scale)), Math.Max(1, (int)(size.Height * scale)));
        }

        internal static bool IsGrey(Bitmap image)
        {
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    if (pixel.R != pixel.G || pixel.G != pixel.B)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static string Location(string projectFolder, string layerFolder, int channelIndex)
        {
            return Path.Combine(projectFolder ?? string.Empty, layerFolder ?? string.Empty, channelIndex < 0 ? "Pyramid" : "Pyramid_" + channelIndex.ToString(CultureInfo.InvariantCulture));
        }

        private static ImagePyramid.PyramidParameters ReadParameters(string location)
        {
            string file = Path.Combine(location, ParametersFileName);
            if (!File.Exists(file))
            {
                return null;
            }
            XElement element = XElement.Load(file);
            ImagePyramid.PyramidParameters values = new ImagePyramid.PyramidParameters
            {
                ImageSize = new Size((int)element.Attribute("Width"), (int)element.Attribute("Height")),
                TileSize = new Size((int)element.Attribute("TileWidth"), (int)element.Attribute("TileHeight")),
            };
            if (element.Attribute("PhysicalWidth") != null)
            {
                values.PhysicalSize = new SizeLength(new Length((double)element.Attribute("PhysicalWidth")), new Length((double)element.Attribute("PhysicalHeight")));
                values.PixelSize = new SizeLength(values.PhysicalSize.Width / values.ImageSize.Width, values.PhysicalSize.Height / values.ImageSize.Height);
            }
            return values;
        }

        private string LocationOf(Guid layerGuid)
        {
            PerseusProject project = currentProject();
            ILayer layer = project?.FindLayer(layerGuid);
            return layer == null ? null : Location(project.FileSystemLocation, layer.ProjectFileSystemPath, -1);
        }
    }
}
