// Stand-in for the application core's plane of a z-stack: its depth and an optional label.
namespace Rendario.Types
{
    public interface IPlaneInfo
    {
        Rendario.Applications.Perseus.Base.Types.Length PlaneDepth { get; }

        string Label { get; }
    }
}
