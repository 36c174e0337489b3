// Stand-in for the application core's interface of a microscope with a round stage of known diameter.
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface IStageDiameterGeometry
    {
        Length? StageDiameter { get; }
    }
}
