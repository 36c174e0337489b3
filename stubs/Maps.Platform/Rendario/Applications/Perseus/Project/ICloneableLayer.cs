// Stand-in for the application core's mark of layers that can be copied and exported.
namespace Rendario.Applications.Perseus.Project
{
    public interface ICloneableLayer : ILayer
    {
    }
}
