// Stand-in for the plug-in framework's metadata files of layers (file name and text).
using System;
using System.Collections.Generic;

namespace Maps.Common.Services.Metadata.Interfaces
{
    public interface IMetadataService
    {
        /// <summary>Whether the layer has any metadata.</summary>
        bool CheckMetadata(Guid layerGuid);

        /// <summary>The layer's metadata files: file name to content.</summary>
        IList<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid);
    }
}
