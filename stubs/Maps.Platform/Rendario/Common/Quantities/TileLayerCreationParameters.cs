// Stand-in for the application core's request for a new tile layer: where, how large, turned how and with which template and mask.
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Common.Quantities
{
    public class TileLayerCreationParameters
    {
        public TileLayerCreationParameters(BasePosition position, bool userRequested)
        {
            Position = position;
            UserRequested = userRequested;
        }

        /// <summary>The centre of the new layer.</summary>
        public BasePosition Position { get; set; }

        /// <summary>True when the user asked for the layer in the viewer.</summary>
        public bool UserRequested { get; }

        /// <summary>The size; null for the size of the template.</summary>
        public BaseLength? Width { get; set; }

        public BaseLength? Height { get; set; }

        public BaseAngle? ViewerRotation { get; set; }

        public BaseAngle? AreaRotation { get; set; }

        public MaskShape Shape { get; set; } = MaskShape.Rectangle;

        /// <summary>True to cover the whole bounds with tiles, false to follow the mask.</summary>
        public bool CoverBounds { get; set; } = true;

        public ITileLayerManager TileLayerManager { get; set; }

        public ITileSetTemplate TileSetTemplate { get; set; }
    }
}
