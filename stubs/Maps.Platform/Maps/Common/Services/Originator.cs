// Stand-in for the plug-in framework's log originators.
namespace Maps.Common.Services
{
    public enum Originator
    {
        UI,
        UIOther,
        Plugin,
        Core
    }
}
