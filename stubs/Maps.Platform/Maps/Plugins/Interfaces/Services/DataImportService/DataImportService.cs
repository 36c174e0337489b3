// Stand-in for the plug-in framework's import of image files: each file GDI+ reads is drawn into an image pyramid in
// the folder of a new image pyramid layer of the target group, sized from the file's resolution, with one grey channel
// or, for a colour image, a red, a green and a blue one. The .xml and .ini files named as the image beside it are
// copied into the layer's folder, where its metadata is read.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.EventAggregatorTypes;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Common.Pyramid;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Types;
using Length = Rendario.Types.Length;

namespace Maps.Plugins.Interfaces.Services.DataImportService
{
    public class DataImportService : IDataImportService
    {
        private static readonly Size TileSize = new Size(1024, 1024);
        private const string ImageFilter = "Image files (*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp)|*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp";
        private readonly Func<PerseusProject> currentProject;
        private bool importInProgress;

        public DataImportService(Func<PerseusProject> currentProject)
        {
            this.currentProject = currentProject;
        }

        public event EventHandler<bool> ImportInProgressChanged;

        public bool ImportInProgress => importInProgress;

        /// <summary>One importer reads every image file, whichever is asked for first.</summary>
        public string GetImportFilters(ImporterType priorityImporter)
        {
            return ImageFilter + "|All files (*.*)|*.*";
        }

        public Task<IList<Guid>> ImportData(IList<string> files, ILayerGroup targetGroup, IProgressTracker progressTracker,
            CancellationToken cancellationToken, ImporterType importerType)
        {
            PerseusProject project = currentProject();
            var group = (ILayerGroup)project.FindLayer(targetGroup.Guid);
            SetInProgress(true);
            return Task.Run<IList<Guid>>(() =>
            {
                try
                {
                    var imported = new List<Guid>();
                    for (int i = 0; i < files.Count; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        progressTracker?.UpdateMessage("Importing " + Path.GetFileName(files[i]));
                        progressTracker?.UpdateProgress(100.0 * i / files.Count);
                        string name = project.GetUniqueLayerName(group, Path.GetFileNameWithoutExtension(files[i]));
                        var layer = new ImagePyramidLayer { DisplayName = name };
                        string location = PerseusImagePyramidManager.GetPyramidLocation(project, layer, -1);
                        using (Image image = Image.FromFile(files[i]))
                        using (var provider = new PerseusTileImageProvider(Path.Combine(location, "data"), TileSize, ImagePyramid.DefaultTilePathTemplate, 0, false))
                        {
                            layer.HorizontalFieldWidth = Length.FromMeters(image.Width / image.HorizontalResolution * 0.0254);
                            layer.VerticalFieldWidth = Length.FromMeters(image.Height / image.VerticalResolution * 0.0254);
                            var pyramid = new ImagePyramid(TileSize, Point.Empty, image.Size, provider) { PhysicalSize = new SizeLength(layer.HorizontalFieldWidth, layer.VerticalFieldWidth) };
                            pyramid.DrawImage(image, new Rectangle(Point.Empty, image.Size));
                            PerseusImagePyramidManager.WritePyramidParameters(location, pyramid);
                            using (var pixels = new Bitmap(image, PerseusImagePyramidManager.Reduced(image.Size)))
                            {
                                ChannelDefinition.AddComponentChannels(layer, PerseusImagePyramidManager.IsGrey(pixels));
                            }
                        }
                        foreach (string extension in new[] { ".xml", ".ini" })
                        {
                            string metadata = Path.ChangeExtension(files[i], extension);
                            if (File.Exists(metadata))
                            {
                                File.Copy(metadata, Path.Combine(project.FileSystemLocation, layer.ProjectFileSystemPath, Path.GetFileName(metadata)), true);
                            }
                        }
                        MapsServices.GetService<IDispatcherService>().Invoke(() => group.Layers.Add(layer));
                        imported.Add(layer.Guid);
                    }
                    progressTracker?.UpdateProgress(100);
                    return imported;
                }
                finally
                {
                    SetInProgress(false);
                }
            });
        }

        private void SetInProgress(bool value)
        {
            importInProgress = value;
            ImportInProgressChanged?.Invoke(this, value);
        }
    }
}
