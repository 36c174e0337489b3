// Stand-in for the application core's tile layer manager of a microscope plug-in: what the plug-in can do with the tile sets it serves.
using System;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public interface ITileLayerManager
    {
        event EventHandler<bool> CanCreateTilesetChanged;

        event EventHandler<OutlineEventArgs> OutlineColorChanged;

        Guid PluginGuid { get; }

        bool CanCreateTileset { get; }

        bool IsScanRotationSupported { get; }

        bool CanServe(ITileLayer tileLayer);

        bool CanBeExported(ITileLayer tileLayer);

        bool CanBeSplit(ITileLayer tileLayer);

        bool CanAlign(AlignmentType alignmentType, ITileLayer tileLayer);

        bool IsStitchingSupported(ITileLayer tileLayer);

        ITileLayerLimits GetLimits(ITileLayer tileLayer);

        System.Drawing.Color GetOutlineColor(ITileLayer tileLayer);

        /// <summary>Tells the plug-in that a tile set was split into one tile set a channel.</summary>
        void OnSplitChannels(ITileLayer original, ITileLayer[] channelLayers);
    }
}
