// Stand-in for the application core's interface of a microscope whose stage has known travel limits.
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Project
{
    public interface IStageLimitsGeometry
    {
        Limits<Position>? StageLimits { get; }
    }
}
