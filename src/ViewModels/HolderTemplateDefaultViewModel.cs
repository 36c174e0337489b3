/*
 * Lets the user choose which tile set template is the default for one holder, and saves each
 * choice through the tile layer service. On construction it reads the saved default template id
 * for the holder's Guid and looks that id up in the supplied template list. When no id is saved,
 * or the id matches no template in the list, it falls back to the first factory template. Later
 * changes to DefaultTileSetTemplate are written back to the service immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public class HolderTemplateDefaultViewModel : ViewModelBase
    {
        private readonly ITileLayerService tileLayerService;
        private readonly HolderDefinition holderDefinition;
        private TileSetTemplate defaultTileSetTemplate;
        private List<TileSetTemplate> templatesForMode;

        public string HolderName => holderDefinition.Name;

        public TileSetTemplate DefaultTileSetTemplate
        {
            get { return defaultTileSetTemplate; }
            set
            {
                // Only a different template triggers saving and notification, so reassigning the
                // current template writes nothing.
                if (defaultTileSetTemplate != value)
                {
                    defaultTileSetTemplate = value;
                    UpdateDefaultTemplateForHolder();
                    OnPropertyChanged(nameof(DefaultTileSetTemplate));
                }

            }
        }

        public List<TileSetTemplate> TemplatesForMode
        {
            get => templatesForMode;
            set
            {
                templatesForMode = value;
                OnPropertyChanged(nameof(TemplatesForMode));
            }
        }

        /// <summary>
        /// The saved default is resolved only against the list passed in here, so that list must
        /// already hold the templates the holder's default may refer to.
        /// </summary>
        public HolderTemplateDefaultViewModel(HolderDefinition holderDefinition, List<TileSetTemplate> templatesForMode, ITileLayerService tileLayerService)
        {
            this.holderDefinition = holderDefinition;
            this.tileLayerService = tileLayerService;

            OnPropertyChanged(nameof(HolderName));
            TemplatesForMode = templatesForMode;

            // Do not listen to changes in the templatesForMode list, since as long as the UI exists it should not be possible to change the list externally.

            LoadSavedDefaultTemplate();
        }

        /// <summary>
        /// Sets the field rather than the property, so loading a value does not write it straight
        /// back to the service. When the list holds no factory template, the default ends up null.
        /// </summary>
        private void LoadSavedDefaultTemplate()
        {
            var templateId = tileLayerService.GetDefaultTemplateIdForHolder(holderDefinition.Guid);
            if (templateId != Guid.Empty)
            {
                var savedDefaultTemplate = templatesForMode.FirstOrDefault(t => t.Guid == templateId);
                if (savedDefaultTemplate != null)
                {
                    defaultTileSetTemplate = savedDefaultTemplate;
                    OnPropertyChanged(nameof(DefaultTileSetTemplate));
                    return;
                }
            }

            // If saved default template does not exist (default template not set yet), use the factory template as default
            defaultTileSetTemplate = templatesForMode.FirstOrDefault(t => t.IsFactory);
            OnPropertyChanged(nameof(DefaultTileSetTemplate));
        }

        private void UpdateDefaultTemplateForHolder()
        {
            // The setter assigns the field before calling this method, so DefaultTileSetTemplate
            // already holds the newly chosen template here.
            tileLayerService.SetDefaultTemplateForHolder(holderDefinition.Guid, DefaultTileSetTemplate.Guid);
        }
    }
}
