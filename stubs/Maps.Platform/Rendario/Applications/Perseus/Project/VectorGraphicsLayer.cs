// Stand-in for the application core's layer of vector shapes drawn around its stage position.
using System.Collections.Generic;
using Rendario.Imaging.DisplayClient;

namespace Rendario.Applications.Perseus.Project
{
    public class VectorGraphicsLayer : VisibleLayerBase
    {
        public List<VectorGraphicsObject> VectorGraphics { get; } = new List<VectorGraphicsObject>();

        /// <summary>Below this size on the screen the shapes' details are not drawn; null judges by the layer's bounds.</summary>
        public Rendario.Applications.Perseus.Base.Types.Length? MinVisibleLength { get; set; }

        public override IDragLayer Copy()
        {
            var copy = new VectorGraphicsLayer();
            CopyVectorGraphicsTo(copy);
            return copy;
        }

        protected void CopyVectorGraphicsTo(VectorGraphicsLayer copy)
        {
            CopyTo(copy);
            copy.VectorGraphics.AddRange(VectorGraphics);
            copy.MinVisibleLength = MinVisibleLength;
        }
    }
}
