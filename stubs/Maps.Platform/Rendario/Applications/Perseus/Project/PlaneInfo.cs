// Stand-in for the application core's description of one focal plane of a z-stack: its depth and label.
using Rendario.Types;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Project
{
    public class PlaneInfo : IPlaneInfo
    {
        public PlaneInfo(Length? depth, string label)
        {
            Depth = depth;
            Label = label;
        }

        /// <summary>The depth, null where the plane has none recorded.</summary>
        public Length? Depth { get; }

        public Length PlaneDepth => Depth ?? Length.FromMeters(0);

        public string Label { get; }
    }
}
