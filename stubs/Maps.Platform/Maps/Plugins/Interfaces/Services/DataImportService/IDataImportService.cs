// Stand-in for the plug-in framework's import of image files into layers of the current project.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.EventAggregatorTypes;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services.DataImportService
{
    public interface IDataImportService
    {
        bool ImportInProgress { get; }

        event EventHandler<bool> ImportInProgressChanged;

        /// <summary>File dialog filters of the importers, the given importer's first.</summary>
        string GetImportFilters(ImporterType priorityImporter);

        /// <summary>Imports the files into the group and returns the Guids of the new layers.</summary>
        Task<IList<Guid>> ImportData(IList<string> files, ILayerGroup targetGroup, IProgressTracker progressTracker,
            CancellationToken cancellationToken, ImporterType importerType);
    }
}
