// Stand-in for the application core's tiling arithmetic, reached as TilingMath.StagePositioning.
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public static class TilingMath
    {
        public static class StagePositioning
        {
            public static uint GetTileCount(Length tileLength, Length totalLength, Percentage overlap)
            {
                return Maps.Common.TilingMath.StagePositioning.GetTileCount(tileLength, totalLength, overlap);
            }
        }
    }
}
