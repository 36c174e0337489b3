// Stand-in for the display client's vector path: a figure made of vector elements, filled with its colour if it has one.
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Imaging.DisplayClient
{
    public class VectorPath : VectorObject
    {
        public List<VectorObject> VectorObjects { get; } = new List<VectorObject>();

        public Color? FillColor { get; set; }
    }
}
