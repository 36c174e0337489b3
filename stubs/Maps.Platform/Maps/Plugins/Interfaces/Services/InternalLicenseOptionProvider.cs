// Stand-in for the plug-in framework's internal licence option file: Write keeps the chosen option names in a
// file in the application data folder; Read reports no option as licensed, since no licence option can be
// turned on.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Licensing.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    public class InternalLicenseOptionProvider
    {
        private readonly string filePath;

        public InternalLicenseOptionProvider(string appDataPath)
        {
            filePath = Path.Combine(appDataPath, "InternalLicenseOptions.txt");
        }

        public void Write(IEnumerable<LicenseOptionName> options)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllLines(filePath, options.Select(o => o.ToString()));
        }

        public IEnumerable<ILicenseOption> Read()
        {
            return Enumerable.Empty<ILicenseOption>();
        }
    }
}
