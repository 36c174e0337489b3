// Stand-in for the application core's stitch job of a tile layer into one image: places the tiles' images (reference
// channel) that the selection covers at their places (the calculated ones when asked; see TileComposer), cropped when
// asked, at the target width, in a file of each plane asked for (all planes: one file a plane, "-000" on), with the
// scale bar if asked; a .tif holds a TIFF, a .raw the 16-bit grey pixels row by row, else a PNG. Each file is added to
// the project as an image layer when it is stitched into it, covering the stitched part of the tile set. It neither
// blends the tiles nor normalizes their brightness, and does not wait for registration, which each acquisition runs.
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Common.Utils;

namespace Rendario.Applications.Perseus.Project
{
    public class StitchJob : JobBase
    {
        public StitchJob(TileLayer tileLayer, int planeIndex, int timeFrame, TileLayerSelection selection, string projectLocation, string targetFilename,
            bool cropImage, bool blendTiles, bool normalizeBrightness, bool drawScaleBar)
            : base("Stitch to '" + System.IO.Path.GetFileName(targetFilename) + "'", tileLayer)
        {
            TileLayer = tileLayer;
            PlaneIndex = planeIndex;
            TimeFrame = timeFrame;
            Selection = selection;
            ProjectLocation = projectLocation;
            TargetFilename = targetFilename;
            CropImage = cropImage;
            BlendTiles = blendTiles;
            NormalizeBrightness = normalizeBrightness;
            DrawScaleBar = drawScaleBar;
        }

        public TileLayer TileLayer { get; }

        /// <summary>-1: every plane into one image.</summary>
        public int PlaneIndex { get; }

        public int TimeFrame { get; }

        public TileLayerSelection Selection { get; }

        public string ProjectLocation { get; }

        public string TargetFilename { get; }

        public bool CropImage { get; }

        public bool BlendTiles { get; }

        public bool NormalizeBrightness { get; }

        public bool DrawScaleBar { get; }

        public bool UseCalculatedPositions { get; set; }

        public bool Flattened { get; set; }

        public bool ImportPyramidToProject { get; set; }

        public ImageFormat ImageFormat { get; set; }

        public bool WaitForRegistration { get; set; }

        public int? TargetImagePixelWidth { get; set; }

        public override void Run(JobContext context)
        {
            int[] planes = PlaneIndex < 0 ? Enumerable.Range(TileLayer.FirstPlaneIndex, TileLayer.Planes).ToArray() : new[] { PlaneIndex };
            string extension = ImageFormat == ImageFormat.Tiff ? ".tif" : ImageFormat == ImageFormat.Raw ? ".raw" : ".png";
            RectangleF area = TileComposer.GetArea(TileLayer, TileComposer.GetPlaces(TileLayer, ProjectLocation, UseCalculatedPositions), Selection, CropImage);
            double pixelSize = TileLayer.TileHfw.Meters / TileLayer.ScanResolution.Width;
            RunSteps(context, planes.Length, i => "Stitching plane " + (planes[i] + 1), i =>
            {
                string name = planes.Length > 1 ? $"{TargetFilename}-{planes[i]:D3}" : TargetFilename;
                string file = ImportPyramidToProject || !Path.HasExtension(TargetFilename) ? name + extension : name;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (Bitmap image = TileComposer.Compose(TileLayer, ProjectLocation, TileLayer.ReferenceChannelIndex, planes[i], TimeFrame, Selection, TargetImagePixelWidth,
                    UseCalculatedPositions, CropImage))
                {
                    if (DrawScaleBar && ImageFormat != ImageFormat.Raw)
                    {
                        var properties = ScalebarHelper.CalculateScalebarProperties(image.Size, pixelSize * area.Width / image.Width, true);
                        ScalebarHelper.DrawScalebar(image, properties, properties.GetScalebarBRRectangleInImage(image.Size).Location);
                    }
                    if (Path.GetExtension(file).ToLowerInvariant() == ".raw")
                    {
                        SaveRaw(image, file);
                    }
                    else
                    {
                        SaveImageToFileSaver.Save(image, file, false);
                    }
                }
                if (ImportPyramidToProject)
                {
                    ImageLayer layer = TileComposer.AddImageLayer(TileLayer, ProjectLocation, file, Path.GetFileName(name));
                    double width = TileLayer.ScanResolution.Width * (1 + (TileLayer.Columns - 1) * (1 - TileLayer.OverlapHorizontal.RawValue / 100));
                    double height = TileLayer.ScanResolution.Height * (1 + (TileLayer.Rows - 1) * (1 - TileLayer.OverlapVertical.RawValue / 100));
                    Rendario.Applications.SAL.Position origin = TileLayer.Origin;
                    layer.HorizontalFieldWidth = TileLayer.TileHfw * area.Width / TileLayer.ScanResolution.Width;
                    layer.StagePosition = new Rendario.Applications.SAL.Position(
                        new Rendario.Common.Quantities.Length((origin.X?.Value ?? 0) + (area.X + area.Width / 2 - width / 2) * pixelSize),
                        new Rendario.Common.Quantities.Length((origin.Y?.Value ?? 0) - (area.Y + area.Height / 2 - height / 2) * pixelSize), origin.Z, origin.R, origin.T);
                }
            });
        }

        /// <summary>The image's pixels as 16-bit grey (little-endian), row by row, with no header.</summary>
        private static void SaveRaw(Bitmap image, string file)
        {
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                    {
                        Color pixel = image.GetPixel(x, y);
                        writer.Write((ushort)((pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000 * 257));
                    }
                }
            }
        }
    }
}
