// Stand-in for the plug-in framework's view of a sample holder definition.
namespace Maps.Plugins.Interfaces
{
    public interface IHolderInfo
    {
    }
}
