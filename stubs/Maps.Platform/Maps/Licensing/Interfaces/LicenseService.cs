// Stand-in for the licensing library's licence service: no licence is activated here. The licence is not valid
// and no trial, no option is activated, and a trial cannot be started; nothing changes that.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;
using LicenseOption = Maps.Licensing.LicenseOption;

namespace Maps.Licensing.Interfaces
{
    public class LicenseService : ILicenseService
    {
        public bool IsValid => false;

        public string NotValidErrorMessage => string.Empty;

        public bool IsTrialLicense => false;

        public bool IsExpired => false;

        public DateTime ExpiryDate => DateTime.MinValue;

        public bool IsInternal => false;

        public bool CanCreateProjects => false;

        public bool CanStartTrialLicense => false;

        public bool IsBProtectedRestartRecommended => false;

        public ILicense GetLicense(LicenseOptionName option) => new LicenseOption(option, false, null);

        public IReadOnlyList<ILicenseOption> GetLicenseOptions() => new ILicenseOption[0];

        public void StartTrialLicense()
        {
            throw new InvalidOperationException("A trial licence cannot be started.");
        }
    }
}
