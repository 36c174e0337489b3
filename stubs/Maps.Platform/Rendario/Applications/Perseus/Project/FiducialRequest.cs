// Stand-in for the application core's request to acquire a holder fiducial, optionally at a given stage location.
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Project
{
    public class FiducialRequest
    {
        public FiducialRequest(FiducialInfo fiducial, Position? location)
        {
            Fiducial = fiducial;
            Location = location;
        }

        public FiducialInfo Fiducial { get; }

        public Position? Location { get; set; }
    }
}
