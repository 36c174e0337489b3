// Stand-in for the plug-in framework's export of layers into another project.
using System;
using System.Collections.Generic;
using System.Threading;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayerExportService
    {
        ExportLayersResult ExportLayersToProject(object targetProject, IEnumerable<ILayer> layers, Action<double> progressChanged,
            Action<string> activityChanged, CancellationToken cancellationToken);
    }
}
