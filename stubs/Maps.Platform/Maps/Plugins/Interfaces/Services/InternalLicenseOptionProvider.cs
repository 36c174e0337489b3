// Stand-in for the plug-in framework's internal licence option file: Write keeps the chosen option names in a
// file in the application data folder and Read gives them back, none of them activated (the licence service
// never reads this file, so no option written here can be turned on).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Licensing;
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
            if (!File.Exists(filePath))
            {
                return Enumerable.Empty<ILicenseOption>();
            }
            return File.ReadAllLines(filePath)
                .Select(line => Enum.TryParse(line, out LicenseOptionName option) ? new LicenseOption(option, false, null) : null)
                .Where(option => option != null)
                .ToList();
        }
    }
}
