// Stand-in for the display client's base of the layers that take part in drawing and input.
namespace Rendario.Imaging.DisplayClient
{
    public abstract class LayerImpl : Layer
    {
    }
}
