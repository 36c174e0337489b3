// Stand-in for the display client's layer manager as the layers see it: the display control that holds them.
namespace Rendario.Imaging.DisplayClient
{
    public interface ILayerMgrInternal
    {
        void Invalidate();
    }
}
