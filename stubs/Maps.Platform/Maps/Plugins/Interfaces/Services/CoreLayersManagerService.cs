// Stand-in for the plug-in framework's creation of core layers: a new tile set like the given (else the active)
// template, covering the asked size around the asked position (or, for an ellipse that the tiles follow, only the
// tiles it covers), goes into the current group of the current project with its tiles queued for acquisition on the
// microscope.
using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data.Layers.Adapters;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Imaging.DisplayClient;
using Position = Rendario.Applications.SAL.Position;

namespace Maps.Plugins.Interfaces.Services
{
    public class CoreLayersManagerService : ICoreLayersManagerService
    {
        private readonly Func<PerseusProject> currentProject;
        private readonly ITileLayerService tileLayerService;
        private readonly Func<Guid> currentPlugin;
        private readonly IMicroscopeManager microscope;
        private readonly IAcquisitionJobDirector jobDirector;

        public CoreLayersManagerService(Func<PerseusProject> currentProject, ITileLayerService tileLayerService, Func<Guid> currentPlugin,
            IMicroscopeManager microscope, IAcquisitionJobDirector jobDirector)
        {
            this.currentProject = currentProject;
            this.tileLayerService = tileLayerService;
            this.currentPlugin = currentPlugin;
            this.microscope = microscope;
            this.jobDirector = jobDirector;
        }

        public TileLayer CreateNewTileLayer(TileLayerCreationParameters parameters)
        {
            PerseusProject project = currentProject();
            TileSetTemplate template = (parameters.TileSetTemplate as TileSetTemplateAdapter)?.Template ?? tileLayerService.ActiveTemplate;
            TileLayer like = template?.TileLayer ?? new TileLayer();
            double stepX = like.TileHfw.Meters * (1 - like.OverlapHorizontal.RawValue / 100);
            double stepY = like.TileVfw.Meters * (1 - like.OverlapVertical.RawValue / 100);
            uint columns = parameters.Width == null ? like.Columns : (uint)Math.Max(1, Math.Ceiling((parameters.Width.Value.Meters - like.TileHfw.Meters) / stepX) + 1);
            uint rows = parameters.Height == null ? like.Rows : (uint)Math.Max(1, Math.Ceiling((parameters.Height.Value.Meters - like.TileVfw.Meters) / stepY) + 1);
            TileLayer tileLayer = (TileLayer)like.Copy();
            tileLayer.Resize(null, columns, rows, false, false, false, project);
            var rotation = parameters.AreaRotation ?? parameters.ViewerRotation ?? parameters.Position.R;
            tileLayer.Origin = new Position(new Length(parameters.Position.X?.Meters ?? 0), new Length(parameters.Position.Y?.Meters ?? 0),
                parameters.Position.Z == null ? null : new Length(parameters.Position.Z.Value.Meters), parameters.Position.R?.ToFeiType().ToQuantity(), null);
            tileLayer.LayerRotation = rotation?.ToFeiType() ?? new Rendario.Types.Angle(0);
            tileLayer.PluginGuid = parameters.TileLayerManager?.PluginGuid ?? currentPlugin();
            if (tileLayer.ChannelDefinitions.Count == 0)
            {
                tileLayer.ChannelDefinitions.Add(new ChannelDefinition { DisplayName = "Channel 1" });
            }
            LayerGroup group = project.GetCurrentLayerGroup();
            tileLayer.DisplayName = project.GetUniqueLayerName(group, "Tile Set", true);
            group.Layers.Add(tileLayer);
            bool acquire = microscope != null && microscope.IsConnected;
            foreach (TileData tile in tileLayer.Tiles)
            {
                tile.Queued = acquire;
            }
            // Tiles that follow an ellipse rather than cover its bounds are only those it covers: the mask takes the others
            // off the queue before the acquisition is queued.
            if (parameters.Shape == MaskShape.Ellipse && !parameters.CoverBounds)
            {
                tileLayer.ApplyEllipseMask();
            }
            if (acquire)
            {
                jobDirector.QueueJob(new TileAcquisitionJob(tileLayer, project.FileSystemLocation, microscope));
            }
            return tileLayer;
        }
    }
}
