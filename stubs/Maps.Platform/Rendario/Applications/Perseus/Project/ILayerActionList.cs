// Stand-in for the application core's list of layer actions shown in the layer action panel.
namespace Rendario.Applications.Perseus.Project
{
    public interface ILayerActionList
    {
    }
}
