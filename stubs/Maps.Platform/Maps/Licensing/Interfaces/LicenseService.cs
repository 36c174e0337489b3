// Stand-in for the licensing library's licence service: no licence is activated here. The licence is not valid
// and no trial, no option is activated, and a trial cannot be started; nothing changes that.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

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

        public ILicense GetLicense(LicenseOptionName option) => new License(option);

        public IReadOnlyList<ILicenseOption> GetLicenseOptions() => new ILicenseOption[0];

        public void StartTrialLicense()
        {
            throw new InvalidOperationException("A trial licence cannot be started.");
        }

        /// <summary>One option of the licence; it is not activated.</summary>
        private class License : ILicense
        {
            public License(LicenseOptionName option)
            {
                Option = option;
            }

            public LicenseOptionName Option { get; }

            public bool IsActivated => false;
        }
    }
}
