// Stand-in for the application core's fiducial mark of a holder definition, at a location on the holder.
using Rendario.Types;

namespace Rendario.Applications.Perseus.HolderManager
{
    public class FiducialDefinition
    {
        public FiducialDefinition(string name, PointLength location)
        {
            Name = name;
            Location = location;
        }

        public string Name { get; }

        public PointLength Location { get; }
    }
}
