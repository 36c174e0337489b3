// Stand-in for the plug-in framework's merging of layers: tile sets of the same grid become one tile set holding all
// their channels (the tile images are copied into the first one's folder, and its pyramid of each channel is written);
// the others leave the project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerMergingService : ILayerMergingService
    {
        private readonly Func<PerseusProject> currentProject;

        public LayerMergingService(Func<PerseusProject> currentProject)
        {
            this.currentProject = currentProject;
        }

        public bool CanMergeLayers(IList<ILayer> layers, out string reason)
        {
            List<TileLayer> tileLayers = layers.Select(layer => (layer as ITileLayer).GetTileLayerForAdapter() ?? layer as TileLayer).ToList();
            reason = null;
            if (layers.Count < 2)
            {
                reason = "Select at least two tile sets to merge.";
            }
            else if (tileLayers.Any(layer => layer == null))
            {
                reason = "Only tile sets can be merged.";
            }
            else if (tileLayers.Any(layer => layer.Columns != tileLayers[0].Columns || layer.Rows != tileLayers[0].Rows))
            {
                reason = "Only tile sets of the same grid can be merged.";
            }
            return reason == null;
        }

        public void MergeLayers(IList<ILayer> layers)
        {
            if (!CanMergeLayers(layers, out string reason))
            {
                throw new InvalidOperationException(reason);
            }
            PerseusProject project = currentProject();
            List<TileLayer> tileLayers = layers.Select(layer => (layer as ITileLayer).GetTileLayerForAdapter() ?? layer as TileLayer).ToList();
            TileLayer target = tileLayers[0];
            string targetFolder = target.GetTilesLocation(project.FileSystemLocation);
            Directory.CreateDirectory(targetFolder);
            foreach (TileLayer source in tileLayers.Skip(1))
            {
                int offset = target.ChannelDefinitions.Count;
                foreach (ChannelDefinition channel in source.ChannelDefinitions)
                {
                    target.ChannelDefinitions.Add(channel.Copy());
                }
                for (int channel = 0; channel < source.ChannelDefinitions.Count; channel++)
                {
                    foreach (TileData tile in source.Tiles)
                    {
                        for (int plane = source.FirstPlaneIndex; plane < source.FirstPlaneIndex + source.Planes; plane++)
                        {
                            for (int timeFrame = 0; timeFrame < source.TimeFrames; timeFrame++)
                            {
                                string filename = tile.GetImageFilename(channel, plane, timeFrame);
                                if (filename != null)
                                {
                                    string newName = source.Guid.ToString("N") + "_" + filename;
                                    File.Copy(source.GetFullTileName(project.FileSystemLocation, filename), Path.Combine(targetFolder, newName), true);
                                    target.Tiles[tile.Column, tile.Row].SetImageFilename(offset + channel, plane, timeFrame, newName);
                                }
                            }
                        }
                    }
                }
                project.FindParentLayer(source)?.Layers.Remove(source);
            }
            if (target.HasAcquiredTiles)
            {
                PerseusImagePyramidManager.WriteTileLayerPyramids(target, project.FileSystemLocation);
            }
        }
    }
}
