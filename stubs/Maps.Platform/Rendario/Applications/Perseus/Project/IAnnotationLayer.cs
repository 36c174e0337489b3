// Stand-in for the application core's annotation layer (a site or an area marked by the user or a plug-in).
namespace Rendario.Applications.Perseus.Project
{
    public interface IAnnotationLayer : IVisibleLayer
    {
    }
}
