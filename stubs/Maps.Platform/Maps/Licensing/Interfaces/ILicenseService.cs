// Stand-in for the licensing library's licence service interface.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Maps.Licensing.Interfaces
{
    public interface ILicenseService
    {
        bool IsValid { get; }

        /// <summary>Why the licence is not valid, when the licensing has an error to tell; otherwise empty.</summary>
        string NotValidErrorMessage { get; }

        bool IsTrialLicense { get; }

        bool IsExpired { get; }

        DateTime ExpiryDate { get; }

        bool IsInternal { get; }

        bool CanCreateProjects { get; }

        bool CanStartTrialLicense { get; }

        bool IsBProtectedRestartRecommended { get; }

        ILicense GetLicense(LicenseOptionName option);

        /// <summary>The activated options.</summary>
        IReadOnlyList<ILicenseOption> GetLicenseOptions();

        void StartTrialLicense();
    }
}
