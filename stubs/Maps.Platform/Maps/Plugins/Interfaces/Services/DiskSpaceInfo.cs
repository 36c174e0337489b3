// Stand-in for the plug-in framework's comparison of the disk space jobs need with the space available.
namespace Maps.Plugins.Interfaces.Services
{
    public class DiskSpaceInfo
    {
        public DiskSpaceInfo(long spaceNeeded, long spaceAvailable, long totalSpaceNeeded)
        {
            SpaceNeeded = spaceNeeded;
            SpaceAvailable = spaceAvailable;
            TotalSpaceNeeded = totalSpaceNeeded;
        }

        public long SpaceNeeded { get; }

        public long SpaceAvailable { get; }

        public long TotalSpaceNeeded { get; }

        public bool NotEnoughSpace => TotalSpaceNeeded > SpaceAvailable;
    }
}
