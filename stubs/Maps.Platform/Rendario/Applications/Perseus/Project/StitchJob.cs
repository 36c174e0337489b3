// Stand-in for the application core's stitch job of a tile layer into one image: places the tiles' images (reference
// channel) at their grid positions in a file, added to the project as an image layer when it is stitched into it.
using System.Drawing;
using System.IO;
using Maps.Common.PerseusBase;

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
            string[] steps = { "Registering tiles", "Stitching tiles", "Writing image" };
            RunSteps(context, steps.Length, i => steps[i]);
            int plane = PlaneIndex < 0 ? TileLayer.ReferencePlane : PlaneIndex;
            bool tiff = ImageFormat == ImageFormat.Tiff;
            string file = ImportPyramidToProject || !Path.HasExtension(TargetFilename) ? TargetFilename + (tiff ? ".tif" : ".png") : TargetFilename;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (Bitmap image = TileComposer.Compose(TileLayer, ProjectLocation, TileLayer.ReferenceChannelIndex, plane, TimeFrame))
            {
                image.Save(file, tiff ? System.Drawing.Imaging.ImageFormat.Tiff : System.Drawing.Imaging.ImageFormat.Png);
            }
            if (ImportPyramidToProject)
            {
                TileComposer.AddImageLayer(TileLayer, ProjectLocation, file, Path.GetFileName(TargetFilename));
            }
        }
    }
}
