// Stand-in for the application core's stitching service: a tile set is ready once it has acquired tiles and none
// waits in the queue; a stitch job with the default stitching settings goes to the processing queue, into the project.
using System;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class StitchingService : IStitchingService
    {
        private readonly IProjectService projectService;
        private readonly IConfigurationService configurationService;
        private readonly IProcessingJobDirector jobDirector;

        public StitchingService(IProjectService projectService, IConfigurationService configurationService, IProcessingJobDirector jobDirector)
        {
            this.projectService = projectService;
            this.configurationService = configurationService;
            this.jobDirector = jobDirector;
        }

        public event EventHandler<InitiateStitchingEventArgs> InitiateManualStitchingRequest;

        public bool IsReadyForStitching(ITileLayer tileLayer)
        {
            return IsReadyForStitching(tileLayer, out _);
        }

        public bool IsReadyForStitching(ITileLayer tileLayer, out string reason)
        {
            reason = null;
            if (!tileLayer.GetTileLayerForAdapter().HasAcquiredTiles)
            {
                reason = "the tile set has no acquired tiles";
            }
            else if (tileLayer.Tiles.Any(tile => tile.Queued))
            {
                reason = "the tile set is still queued for acquisition";
            }
            return reason == null;
        }

        /// <summary>Stitches the reference plane of the last time frame into an image layer next to the tile set.</summary>
        public void QueueStitchJob(ITileLayer tileLayer)
        {
            TileLayer layer = tileLayer.GetTileLayerForAdapter();
            PerseusProject project = projectService.CurrentProject;
            IStitchingSettings settings = configurationService.GetSettings<IStitchingSettings>();
            LayerGroup owner = project.FindOwnerGroup(layer, false);
            string imageName = System.IO.Path.Combine(project.FileSystemLocation,
                PerseusProject.GetProjectFileSystemPath(owner, project.GetUniqueLayerName(owner, layer.DisplayName + " (stitched)")));
            var job = new StitchJob(layer, layer.ReferencePlane, layer.TimeFrames - 1, null, project.FileSystemLocation, imageName,
                settings.CropStitchedImage, settings.BlendStitchedTiles && !layer.ChannelDefinitions.Any(channel => channel.IsAdditive),
                settings.NormalizeBrightess, settings.AddScaleBar);
            job.UseCalculatedPositions = settings.UseCalculatedPositions;
            job.ImportPyramidToProject = true;
            job.ImageFormat = ImageFormat.PerseusImagePyramid;
            job.WaitForRegistration = true;
            jobDirector.QueueJob(job);
        }

        public void InitiateManualStitching(ITileLayer tileLayer)
        {
            InitiateManualStitchingRequest?.Invoke(this, new InitiateStitchingEventArgs(tileLayer));
        }
    }
}
