// Stand-in for the plug-in framework's catalogue of commercial licence types and the options each names (the
// viewer offline analysis, the standard licence every option). Naming an option activates nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Licensing;
using Maps.Licensing.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    public static class CommercialLicenses
    {
        public static IEnumerable<CommercialLicense> AllLicenses { get; } = new[]
        {
            new CommercialLicense { DisplayName = "Viewer", ShortName = "VWR", EnabledOptions = new ILicenseOption[] { new LicenseOption(LicenseOptionName.OfflineAnalysis, false, null) } },
            new CommercialLicense { DisplayName = "Standard", ShortName = "STD", EnabledOptions = Enum.GetValues(typeof(LicenseOptionName)).Cast<LicenseOptionName>().Select(o => (ILicenseOption)new LicenseOption(o, false, null)).ToArray() }
        };
    }
}
