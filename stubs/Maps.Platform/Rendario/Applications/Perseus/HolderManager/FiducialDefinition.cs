// Stand-in for the application core's fiducial mark of a holder definition, at a location on the holder, with the
// images that the simulated microscope's plug-in gives to find it.
using Rendario.Common.Quantities;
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

        /// <summary>The plug-in's reference and guidance images of the mark, or null.</summary>
        public FiducialInfo.PluginFiducialDefinition PluginDefinition { get; set; }
    }
}
