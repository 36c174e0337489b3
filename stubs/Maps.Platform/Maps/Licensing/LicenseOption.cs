// Stand-in for the licensing library's licence option: one licensed feature, whether it is activated and until
// when.
using System;
using Maps.Licensing.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Licensing
{
    public class LicenseOption : ILicenseOption, ILicense
    {
        public LicenseOption(LicenseOptionName licenseName, bool isActivated, DateTime? expirationDate)
        {
            LicenseName = licenseName;
            IsActivated = isActivated;
            ExpirationDate = expirationDate;
        }

        public LicenseOptionName LicenseName { get; }

        public bool IsActivated { get; }

        public DateTime? ExpirationDate { get; }
    }
}
