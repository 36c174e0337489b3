// Stand-in for the application core's interface of a microscope that reports changes of its stage geometry.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public interface IStageGeometry
    {
        event EventHandler StageGeometryChanged;
    }
}
