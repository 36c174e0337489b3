// Stand-in for the simulated microscope's tile layer manager: it serves every tile set (outlined in grey), creates, exports, splits, aligns and stitches them, turns them with the scan rotation and allows up to 100 x 100 tiles.
using System;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public class TileLayerManager : ITileLayerManager
    {
        private readonly ITileLayerLimits limits = new TileLayerLimits(100, 100, 10000);

        public TileLayerManager(Guid pluginGuid)
        {
            PluginGuid = pluginGuid;
        }

        /// <summary>Raised by no stand-in: creating tile sets is always possible.</summary>
        public event EventHandler<bool> CanCreateTilesetChanged
        {
            add { }
            remove { }
        }

        /// <summary>Raised by no stand-in: the outline colour does not change.</summary>
        public event EventHandler<OutlineEventArgs> OutlineColorChanged
        {
            add { }
            remove { }
        }

        public Guid PluginGuid { get; }

        public bool CanCreateTileset => true;

        public bool IsScanRotationSupported => true;

        public bool CanServe(ITileLayer tileLayer) => true;

        public bool CanBeExported(ITileLayer tileLayer) => true;

        public bool CanBeSplit(ITileLayer tileLayer) => true;

        public bool CanAlign(AlignmentType alignmentType, ITileLayer tileLayer) => true;

        public bool IsStitchingSupported(ITileLayer tileLayer) => true;

        public ITileLayerLimits GetLimits(ITileLayer tileLayer) => limits;

        public System.Drawing.Color GetOutlineColor(ITileLayer tileLayer) => System.Drawing.Color.Gray;

        /// <summary>The simulated microscope keeps nothing per tile set, so a split changes nothing for it.</summary>
        public void OnSplitChannels(ITileLayer original, ITileLayer[] channelLayers)
        {
        }
    }
}
