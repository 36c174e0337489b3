// Stand-in for the plug-in framework's layer metadata: the XML and INI files in a layer's folder, by file name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.Services.Metadata.Interfaces;

namespace Maps.Common.Services.Metadata
{
    public class MetadataService : IMetadataService
    {
        private static readonly string[] Extensions = { ".xml", ".ini" };

        private readonly Func<Guid, string> layerFolder;

        /// <param name="layerFolder">The folder of a layer's files, or null when the layer has none.</param>
        public MetadataService(Func<Guid, string> layerFolder)
        {
            this.layerFolder = layerFolder;
        }

        public bool CheckMetadata(Guid layerGuid) => Files(layerGuid).Any();

        public IList<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid)
        {
            return Files(layerGuid).Select(f => new KeyValuePair<string, string>(Path.GetFileName(f), File.ReadAllText(f))).ToList();
        }

        private IEnumerable<string> Files(Guid layerGuid)
        {
            string folder = layerFolder(layerGuid);
            if (folder == null || !Directory.Exists(folder))
            {
                return Enumerable.Empty<string>();
            }
            return Directory.GetFiles(folder).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f);
        }
    }
}
