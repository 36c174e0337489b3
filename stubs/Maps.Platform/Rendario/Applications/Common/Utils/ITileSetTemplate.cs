// Stand-in for the plug-in side's view of a tile set template, handed to plug-in template controls.
namespace Rendario.Applications.Common.Utils
{
    public interface ITileSetTemplate
    {
    }
}
