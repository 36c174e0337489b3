// Stand-in for the licensing library's prerelease trial: this build is no prerelease, so it never expires.
using System;

namespace Maps.Licensing
{
    public static class PrereleaseTrial
    {
        public static bool IsPrereleaseVersion => false;

        public static DateTime GetExpirationDate() => DateTime.MaxValue;

        public static TimeSpan GetRemainingTime() => GetExpirationDate() - DateTime.Now;
    }
}
