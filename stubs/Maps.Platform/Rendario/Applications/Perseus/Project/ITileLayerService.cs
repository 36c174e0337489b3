// Stand-in for the application core's tile layer service: the tile set templates (the active one, defaults per holder) and copying, importing and exporting tile grids.
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    public interface ITileLayerService
    {
        event EventHandler<Rendario.EventArgs<TileSetTemplate>> ActiveTemplateChanged;

        event EventHandler TemplatesChanged;

        event EventHandler<Rendario.EventArgs<TileSetTemplate>> TemplateAdded;

        event EventHandler<Rendario.EventArgs<TileSetTemplate>> TemplateRemoved;

        IList<TileSetTemplate> Templates { get; }

        TileSetTemplate ActiveTemplate { get; set; }

        void AddTemplate(TileSetTemplate template);

        void RemoveTemplate(TileSetTemplate template);

        /// <summary>The templates for tile sets of the layer's plug-in.</summary>
        IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer tileLayer);

        /// <summary>A new template (not yet added) of a copy of the layer, for the current microscope mode.</summary>
        TileSetTemplate CreateTemplateFromTileLayer(TileLayer tileLayer);

        /// <summary>Makes the template make tile sets like the layer from now on.</summary>
        void CopyTileLayerToTemplate(TileLayer tileLayer, TileSetTemplate template);

        /// <summary>Guid.Empty when the holder has no default template.</summary>
        Guid GetDefaultTemplateIdForHolder(Guid holderGuid);

        void SetDefaultTemplateForHolder(Guid holderGuid, Guid templateGuid);

        TileLayer CopyGrid(TileLayer tileLayer, ILayerGroup targetGroup, string name);

        void ExportGrid(TileLayer tileLayer, string filename);

        TileLayer ImportGrid(ILayerGroup targetGroup, string filename);

        void ExportTemplates(string filename, bool overwrite);

        /// <summary>Replaces the templates that did not come with the program by those in the file.</summary>
        void ImportTemplates(string filename);
    }
}
