// Stand-in for the plug-in framework's stitching options a tile set recommends.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    [Flags]
    public enum RecommendedStitchingOptions
    {
        None = 0,
        NoCrop = 1
    }
}
