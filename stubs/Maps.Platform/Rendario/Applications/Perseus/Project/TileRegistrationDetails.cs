// Stand-in for the application core's registration state of one tile against its neighbours.
namespace Rendario.Applications.Perseus.Project
{
    public class TileRegistrationDetails
    {
        public bool IsRegistered { get; set; }

        public bool IsValid { get; set; }

        public bool TopRegistrationIsValid { get; set; }

        public bool RightRegistrationIsValid { get; set; }

        public bool BottomRegistrationIsValid { get; set; }

        public bool LeftRegistrationIsValid { get; set; }
    }
}
