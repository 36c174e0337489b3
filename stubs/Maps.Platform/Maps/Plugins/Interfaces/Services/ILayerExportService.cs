// Stand-in for the plug-in framework's export of layers into another project.
using System;
using System.Collections.Generic;
using System.Threading;
using Maps.Plugins.Data.Projects.Adapters;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayerExportService
    {
        ExportLayersResult ExportLayersToProject(ProjectAdapter targetProject, IEnumerable<ILayer> layers, Action<double> progressChanged,
            Action<string> activityChanged, CancellationToken cancellationToken);
    }
}
