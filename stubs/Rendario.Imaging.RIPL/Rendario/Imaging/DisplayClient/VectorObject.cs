// Stand-in for the display client's vector graphic element (line, curve, ellipse or path of them); a closed figure joins its end to its start.
namespace Rendario.Imaging.DisplayClient
{
    public abstract class VectorObject
    {
        public bool CloseFigure { get; set; }
    }
}
