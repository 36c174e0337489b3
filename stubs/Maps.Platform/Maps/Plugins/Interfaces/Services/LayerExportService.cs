// Stand-in for the application core's export of layers: copies the layers, with the files in their folders and their
// images, into a new layer group of the target project and saves that project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Plugins.Data.Layers.Adapters;
using Maps.Plugins.Data.Projects.Adapters;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerExportService : ILayerExportService
    {
        private readonly IProjectService projectService;

        public LayerExportService(IProjectService projectService)
        {
            this.projectService = projectService;
        }

        public ExportLayersResult ExportLayersToProject(ProjectAdapter targetProject, IEnumerable<ILayer> layers, Action<double> progressChanged,
            Action<string> activityChanged, CancellationToken cancellationToken)
        {
            PerseusProject target = targetProject.Project;
            PerseusProject source = projectService.CurrentProject;
            try
            {
                var toExport = layers.ToList();
                var group = new LayerGroup { DisplayName = target.GetUniqueLayerName(null, "Exported from " + source?.DisplayName) };
                for (int i = 0; i < toExport.Count; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return new ExportLayersResult(ExportLayersResult.ExportState.Cancelled, target);
                    }
                    activityChanged?.Invoke("Exporting " + toExport[i].DisplayName);
                    ILayer layer = (toExport[i] as LayerAdapter)?.Layer ?? toExport[i];
                    ILayer copy = PerseusProject.CopyLayer(layer, source.FileSystemLocation, target.FileSystemLocation);
                    foreach (var pair in PerseusProject.Flatten(layer).Zip(PerseusProject.Flatten(copy), (original, copied) => new { original, copied }))
                    {
                        CopyFolder(Path.Combine(source.FileSystemLocation, pair.original.ProjectFileSystemPath), Path.Combine(target.FileSystemLocation, pair.copied.ProjectFileSystemPath));
                        // An image layer's image may lie outside its folder (a stitched image lies in its group's).
                        if (pair.original is ImageLayer image && File.Exists(image.GetFullImagePath(source.FileSystemLocation)))
                        {
                            string imageFile = ((ImageLayer)pair.copied).GetFullImagePath(target.FileSystemLocation);
                            Directory.CreateDirectory(Path.GetDirectoryName(imageFile));
                            File.Copy(image.GetFullImagePath(source.FileSystemLocation), imageFile, true);
                        }
                    }
                    group.Layers.Add(copy);
                    progressChanged?.Invoke((i + 1) * 100.0 / toExport.Count);
                }
                target.LayerGroups.Add(group);
                projectService.SaveProject(target, true);
                return new ExportLayersResult(ExportLayersResult.ExportState.ExportSuccessful, target);
            }
            catch (Exception e)
            {
                return new ExportLayersResult(ExportLayersResult.ExportState.ExportFailed, target, e);
            }
        }

        private static void CopyFolder(string sourceFolder, string targetFolder)
        {
            if (!Directory.Exists(sourceFolder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
            {
                string targetFile = Path.Combine(targetFolder, file.Substring(sourceFolder.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                File.Copy(file, targetFile, true);
            }
        }
    }
}
