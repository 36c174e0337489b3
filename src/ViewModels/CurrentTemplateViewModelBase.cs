using Rendario;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels.Validation.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Provides base implementation of current template view models.
    /// </summary>
    public abstract class CurrentTemplateViewModelBase : ValidationViewModelBase
    {
        #region Fields

        /// <summary>
        /// Only this view model adds or removes items, so bound views can rely on its order:
        /// defaults first, then the rest in the order they were found.
        /// </summary>
        private readonly ObservableCollection<TileSetTemplate> templates = new ObservableCollection<TileSetTemplate>();

        private readonly ITileLayerManager activeTileLayerManager;

        private TileSetTemplate currentTemplate;

        #endregion Fields

        #region PrivateMethods

        /// <summary>
        /// Called when default template in the selected template(s) should be set up.
        /// </summary>
        protected abstract void SelectDefaultTemplate();

        #endregion PrivateMethods

        #region Constructor

        /// <summary>
        /// Initializes an instance of the view model.
        /// </summary>
        /// <param name="activeTileLayerManager">Tile layer manager.</param>
        public CurrentTemplateViewModelBase(ITileLayerManager activeTileLayerManager)
        {
            this.tileLayerService = MapsServices.GetService<ITileLayerService>();
            this.activeTileLayerManager = activeTileLayerManager;
            // Subscribed at construction, unlike the other service events, so a change of the
            // active template is picked up even before Initialize runs.
            this.tileLayerService.ActiveTemplateChanged += TileLayerManager_ActiveTemplateChanged;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Initializes the view model. This method should be called in derived objects after the object is completely created.
        /// </summary>
        protected void Initialize()
        {
            // TemplatesChanged is hooked before the first UpdateTemplates, so a change during the
            // initial fill still triggers a refresh.
            this.tileLayerService.TemplatesChanged += tileLayerManager_TemplatesChanged;
            UpdateTemplates();
            // Runs after the list is filled so the derived class can choose from the final,
            // default-first order.
            SelectDefaultTemplate();
            this.tileLayerService.TemplateAdded += TileLayerService_TemplateAdded;
            this.tileLayerService.TemplateRemoved += TileLayerService_TemplateRemoved;
            // Only templates present now get a handler; later ones are hooked through
            // TemplateAdded and unhooked through TemplateRemoved.
            foreach (TileSetTemplate template in this.Templates)
            {
                template.PropertyChanged += Template_PropertyChanged;
            }
        }

        private void tileLayerManager_TemplatesChanged(object sender, EventArgs e)
        {
            UpdateTemplates();
        }

        private void TileLayerManager_ActiveTemplateChanged(object sender, EventArgs<TileSetTemplate> e)
        {
            // The setter already raises CurrentTemplate when the value changes; the extra raise
            // fires even when the same template is set again.
            this.CurrentTemplate = e.Data;
            OnPropertyChanged("CurrentTemplate");
        }

        private void TileLayerService_TemplateRemoved(object sender, EventArgs<TileSetTemplate> e)
        {
            e.Data.PropertyChanged -= Template_PropertyChanged;
        }

        private void TileLayerService_TemplateAdded(object sender, EventArgs<TileSetTemplate> e)
        {
            e.Data.PropertyChanged += Template_PropertyChanged;
        }

        private void Template_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Mode and IsDefault matter here; other template property changes are ignored.
            if (e.PropertyName == "Mode")
            {
                UpdateTemplateMode();
            }
            else if (e.PropertyName == "IsDefault")
            {
                OnIsDefaultChanged();
            }
        }

        /// <summary>
        /// Updates the template after the current mode is changed.
        /// </summary>
        protected virtual void UpdateTemplateMode() { }

        /// <summary>
        /// Gets all templates defined for the given tile layer manager and updates the model's list of templates.
        /// </summary>
        protected void UpdateTemplates()
        {
            // Without a tile layer manager the list is left as it is and no default is selected.
            if (activeTileLayerManager != null)
            {
                // Only templates whose tile layer belongs to the active manager's plugin are kept.
                var updatedTemplates = tileLayerService.Templates.Where(t => t.TileLayer.PluginGuid == activeTileLayerManager.PluginGuid).ToList();
                var toRemove = new List<TileSetTemplate>();

                foreach (var template in Templates)
                {
                    if (!updatedTemplates.Contains(template))
                    {
                        toRemove.Add(template);
                    }
                }
                foreach (var template in updatedTemplates)
                {
                    if (!Templates.Contains(template))
                    {
                        Templates.Add(template);
                    }
                }
                // The selection is cleared before the removals so the view never keeps a template
                // that is no longer listed.
                if (CurrentTemplate != null && toRemove.Contains(CurrentTemplate))
                {
                    CurrentTemplate = null;
                }

                foreach (var template in toRemove)
                {
                    Templates.Remove(template);
                }
                // Move default templates to the beginning.
                var defaultIndices = new List<int>();
                for (var i = 0; i < Templates.Count; ++i)
                {
                    if (Templates[i].IsDefault)
                    {
                        defaultIndices.Add(i);
                    }
                }
                // Each default found at index i is moved to the next front position. For example,
                // with defaults at indices 0 and 3 of four items, 0 is already in place and is
                // skipped, and 3 moves to index 1. Indices are taken in ascending order, so a move
                // only shifts items before the later indices and they stay valid.
                var target = 0;
                foreach (var index in defaultIndices)
                {
                    if (index == target) { ++target; continue; } // already correct order
                    var def = Templates[index];
                    // Remove and Insert can clear a bound selection, so the current template is
                    // set again after the move.
                    var isCurrent = CurrentTemplate == def;
                    Templates.Remove(def);
                    Templates.Insert(target++, def);
                    if (isCurrent)
                    {
                        CurrentTemplate = def;
                    }
                }
                // Called on every refresh, so the derived class can choose again after the list
                // has changed.
                SelectDefaultTemplate();
            }
        }

        #endregion Methods

        #region AbstractMethods

        /// <summary>
        /// Disposes the object.
        /// </summary>
        /// <param name="disposing">If true, disposes resources allocated in the object.</param>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Every handler added in the constructor, in Initialize and per template is
                // removed, so the service no longer holds this instance.
                this.tileLayerService.ActiveTemplateChanged -= TileLayerManager_ActiveTemplateChanged;
                this.tileLayerService.TemplatesChanged -= tileLayerManager_TemplatesChanged;
                this.tileLayerService.TemplateAdded -= TileLayerService_TemplateAdded;
                this.tileLayerService.TemplateRemoved -= TileLayerService_TemplateRemoved;
                foreach (var template in this.Templates.Union(this.tileLayerService.Templates))
                {
                    template.PropertyChanged -= Template_PropertyChanged;
                }
            }
            base.OnDispose(disposing);
        }

        #endregion

        #region Interface IDetectorCurrentTemplateViewModel

        /// <summary>
        /// Gets or sets current template.
        /// </summary>
        public virtual TileSetTemplate CurrentTemplate
        {
            get { return currentTemplate; }
            set
            {
                if (currentTemplate != value)
                {
                    currentTemplate = value;
                    OnPropertyChanged("CurrentTemplate");
                }
            }
        }

        /// <summary>
        /// Gets all available templates.
        /// </summary>
        public ObservableCollection<TileSetTemplate> Templates
        {
            get { return templates; }
        }

        /// <summary>
        /// Gets tile layer service.
        /// </summary>
        protected ITileLayerService tileLayerService { get; private set; }

        /// <summary>
        /// Occurs when the IsDefault property changed on a (part of) a template or the templates have been modified by other means.
        /// </summary>
        public event EventHandler IsDefaultChanged;

        /// <summary>
        /// Raises the IsDefaultChanged event.
        /// </summary>
        private void OnIsDefaultChanged()
        {
            // A new EventArgs is created for each call; handlers get no details and have to read
            // the template state themselves.
            IsDefaultChanged?.Invoke(this, new EventArgs());
        }

        #endregion Interface IDetectorCurrentTemplateViewModel
    }
}
