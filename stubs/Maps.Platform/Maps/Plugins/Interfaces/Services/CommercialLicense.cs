// Stand-in for the plug-in framework's commercial licence type: its names and the options it enables (null for
// a custom choice of options).
using System.Collections.Generic;
using Maps.Licensing.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    public class CommercialLicense
    {
        public string DisplayName { get; set; }

        public string ShortName { get; set; }

        public IEnumerable<ILicenseOption> EnabledOptions { get; set; }

        public override string ToString() => DisplayName;
    }
}
