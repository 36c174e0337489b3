// Stand-in for the application core's interface of a microscope that reports the precision of its stage rotation.
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface IStagePrecision
    {
        Angle? RPrecision { get; }
    }
}
