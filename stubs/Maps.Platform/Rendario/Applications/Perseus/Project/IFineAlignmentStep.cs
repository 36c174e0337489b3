// Stand-in for the application core's fine alignment step of the alignment workflows.
using System.Collections.Generic;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface IFineAlignmentStep
    {
        IList<IVisibleLayer> AlignmentLayers { get; }

        Length ShiftX { get; set; }

        Length ShiftY { get; set; }

        void BeginFineAlignment(IList<ILayer> layers, bool isInSequence, bool applyingTransformation = true, double deltaPointX = 0, double deltaPointY = 0);

        void CancelFineAlignment();

        void CompleteFineAlignment();

        void Move(PointD moveVector);
    }
}
