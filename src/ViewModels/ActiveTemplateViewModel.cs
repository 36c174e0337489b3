/*
 * Keeps the active tile-set template in step with the microscope's current mode. A collection view
 * over the base class's Templates shows only templates whose Mode matches the manager's current
 * mode, with default templates sorted first and factory templates next. When the mode changes, or
 * the base reports a template mode update, the view is refreshed and its first item becomes
 * CurrentTemplate. The CurrentTemplate setter also pushes the value to the tile layer service as
 * its active template. The mode-change subscription made in the constructor is removed on dispose.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.UI.ViewModels
{
    public class ActiveTemplateViewModel : CurrentTemplateViewModelBase
    {
        private readonly IDispatcherService dispatcherService;

        private readonly IMicroscopeManager microscopeManager;
        private bool activeTemplateIsVisible;
        private ICollectionView templatesForMode;

        public ActiveTemplateViewModel(ITileLayerManager activeTileLayerManager,
                                        IMicroscopeManager microscopeManager)
            : base(activeTileLayerManager)
        {
            dispatcherService = MapsServices.GetService<IDispatcherService>();
            this.microscopeManager = microscopeManager;
            // The default view is shared by every binding to the same Templates collection, so the
            // sort and filter set here apply to all of them.
            TemplatesForMode = System.Windows.Data.CollectionViewSource.GetDefaultView(Templates);
            // Sorting a bool descending puts true first: with templates A (default), B (factory)
            // and C (neither), the order is A, B, C. IsFactory only breaks ties among templates
            // with equal IsDefault.
            TemplatesForMode.SortDescriptions.Add(new SortDescription("IsDefault", ListSortDirection.Descending));
            TemplatesForMode.SortDescriptions.Add(new SortDescription("IsFactory", ListSortDirection.Descending));
            TemplatesForMode.Filter = item => ((TileSetTemplate)item).Mode == microscopeManager.CurrentMode;
            Initialize();
            microscopeManager.CurrentModeChanged += MicroscopeManagerCurrentModeChanged;
        }

        public override TileSetTemplate CurrentTemplate
        {
            get { return base.CurrentTemplate; }
            set
            {
                base.CurrentTemplate = value;
                // Reads back through base.CurrentTemplate rather than using value, so the service
                // gets whatever the base setter stored.
                tileLayerService.ActiveTemplate = base.CurrentTemplate;
                // A null template, as when the filtered view is empty, sets this to false.
                ActiveTemplateIsVisible = CurrentTemplate != null;
            }
        }

        public bool ActiveTemplateIsVisible
        {
            // The active template is always shown.
            get => true;
            set
            {
                if (activeTemplateIsVisible != value)
                {
                    activeTemplateIsVisible = value;
                    OnPropertyChanged("ActiveTemplateIsVisible");
                }
            }
        }

        public ICollectionView TemplatesForMode
        {
            get { return templatesForMode; }
            private set
            {
                if (templatesForMode != value)
                {
                    templatesForMode = value;
                    OnPropertyChanged("TemplatesForMode");
                }
            }
        }

        void MicroscopeManagerCurrentModeChanged(object sender, EventArgs e)
        {
            // Runs through the dispatcher service so the view refresh and the property change
            // happen on its thread, whatever thread raised the event. Refresh re-applies the
            // filter for the new mode. After the sort, the first item is a default template of
            // that mode if one exists. CurrentItem is null when nothing matches, which clears
            // CurrentTemplate.
            dispatcherService.Invoke(new Action(() =>
            {
                TemplatesForMode.Refresh();
                TemplatesForMode.MoveCurrentToFirst();
                CurrentTemplate = (TileSetTemplate)TemplatesForMode.CurrentItem;
            }));
        }

        protected override void UpdateTemplateMode()
        {
            base.UpdateTemplateMode();
            // Same refresh-and-select sequence as the mode-change handler, run after the base has
            // updated the template modes.
            dispatcherService.Invoke(new Action(() =>
            {
                TemplatesForMode.Refresh();
                TemplatesForMode.MoveCurrentToFirst();
                CurrentTemplate = (TileSetTemplate)TemplatesForMode.CurrentItem;
            }));
        }
        protected override void SelectDefaultTemplate()
        {
            if (microscopeManager != null)
            {
                // Reselects when there is no template, when it belongs to another mode, or when it
                // is no longer in Templates.
                if (CurrentTemplate == null || CurrentTemplate.Mode != microscopeManager.CurrentMode || !Templates.Any((x) => x.Equals(CurrentTemplate)))
                {
                    // SingleOrDefault yields null when the current mode has no default template
                    // and throws InvalidOperationException when it has more than one.
                    CurrentTemplate = Templates.SingleOrDefault(t => t.IsDefault && t.Mode == microscopeManager.CurrentMode);
                }
            }
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Detaches from the manager's event so the handler no longer runs against this
                // disposed view model.
                microscopeManager.CurrentModeChanged -= MicroscopeManagerCurrentModeChanged;
            }
            base.OnDispose(disposing);
        }
    }
}
