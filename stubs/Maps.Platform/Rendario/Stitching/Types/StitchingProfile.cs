// Stand-in for the stitcher's named set of registration settings.
namespace Rendario.Stitching.Types
{
    public class StitchingProfile
    {
        public StitchingProfile(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
