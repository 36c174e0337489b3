// Stand-in for the application core's mark of a plug-in control shown in the layer action toolbar.
namespace Rendario.Applications.Perseus.Project
{
    public interface ILayerActionToolbarControl
    {
    }
}
