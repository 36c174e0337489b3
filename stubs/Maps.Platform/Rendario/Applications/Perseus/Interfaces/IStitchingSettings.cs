// Stand-in for the application core's default stitching settings.
using System.Collections.Generic;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IStitchingSettings
    {
        bool Autostitch { get; set; }

        bool Autoalign { get; set; }

        List<StitchingProfile> StitchingProfiles { get; }

        StitchingProfile StitchingPreset { get; set; }

        bool CropStitchedImage { get; set; }

        bool BlendStitchedTiles { get; set; }

        bool NormalizeBrightess { get; set; }

        /// <summary>The width of the stitched image in pixels, or null for the default.</summary>
        int? TargetImagePixelWidth { get; set; }

        bool AddScaleBar { get; set; }

        bool StitchToProject { get; set; }

        bool StitchToFile { get; set; }

        bool UseCalculatedPositions { get; set; }
    }
}
