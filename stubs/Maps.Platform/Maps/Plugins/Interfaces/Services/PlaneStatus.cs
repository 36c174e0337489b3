// Stand-in for the plug-in framework's state of a z-stack plane.
namespace Maps.Plugins.Interfaces.Services
{
    public enum PlaneStatus
    {
        GoodPlane,
        BadPlane,
        MissingPlane,
        ExtraPlane
    }
}
