// Stand-in for the plug-in framework's catalogue of commercial licence types. No licence option is ever
// enabled, so every type enables none.
using System.Collections.Generic;
using Maps.Licensing.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    public static class CommercialLicenses
    {
        public static IEnumerable<CommercialLicense> AllLicenses { get; } = new[]
        {
            new CommercialLicense { DisplayName = "Viewer", ShortName = "VWR", EnabledOptions = new ILicenseOption[0] },
            new CommercialLicense { DisplayName = "Standard", ShortName = "STD", EnabledOptions = new ILicenseOption[0] }
        };
    }
}
