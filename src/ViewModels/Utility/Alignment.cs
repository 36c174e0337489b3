using System.Linq;
using Rendario.Applications.Perseus.Project;

namespace Maps.UI.ViewModels.Utility
{
    /// <summary>
    /// Helper class that wraps alignment-specific algorithms in the main window view model
    /// </summary>
    public class Alignment
    {
        /// <summary>
        /// Replaces the latest alignment of the tile layer that was made from three or more points by
        /// the alignment through its first two points (shift, rotation and uniform scale, no shear).
        /// </summary>
        public static void FallbackTileLayerAlignmentTo2Point(TileLayer tileLayer)
        {
            TransformData alignment = tileLayer.TransformHistory.LastOrDefault(t => t.Points != null && t.Points.Count > 2);
            if (alignment != null)
            {
                var twoPoints = alignment.Points.Take(2).ToList();
                alignment.Update(TransformData.CreateMatrix(twoPoints), twoPoints);
            }
        }
    }
}
