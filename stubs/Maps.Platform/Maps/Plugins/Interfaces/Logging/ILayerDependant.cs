// Stand-in for the plug-in framework's mark of an object whose log lines concern a layer.
namespace Maps.Plugins.Interfaces.Logging
{
    public interface ILayerDependant
    {
    }
}
