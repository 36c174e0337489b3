/*
 * Drives a dialog for creating a tile set template. Setting Template picks the first plugin
 * control able to serve it, plus any external controls tied to that plugin, and exposes them as
 * SettingsContent and ExternalParametersContent. The template name and tile set name are edited
 * here and checked by rules registered in AddRules, and StoreCommand is enabled while no rule
 * reports an error. Storing adds the template to the tile layer service and raises Closing once;
 * SetClosed resets the guard so Closing can be raised again.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Validation.Base;
using Rendario.Applications.Common.Utils;

namespace Maps.UI.ViewModels
{
    public class CreateTileSetTemplateViewModel : ValidationViewModelBase, IClosing
    {
        private readonly ITileLayerService tileLayerManager;
        private readonly IUIPluginContainer uiPluginContainer;
        private readonly IDialogService dialogService;
        private readonly ITranslationService translationService;

        public event EventHandler Closing;

        public CreateTileSetTemplateViewModel(ITileLayerService tileLayerManager, IUIPluginContainer uiPluginContainer, IDialogService dialogService, ITranslationService translationService)
        {
            this.tileLayerManager = tileLayerManager;
            this.uiPluginContainer = uiPluginContainer;
            this.dialogService = dialogService;
            this.translationService = translationService;
            this.AddRules();
            // Enabled while HasErrors is false; both validators call RaiseCanExecuteChanged so the
            // button follows each check.
            StoreCommand = new MapsCommand(_ => this.StoreTemplate(), _ => IsOkEnabled, "StoreCommand");

            ExternalParametersContent = new ObservableCollection<Control>();
            // Adding or removing an external control re-raises the collection property, so
            // bindings that read it as a whole refresh.
            ExternalParametersContent.CollectionChanged += ExternalParametersContent_CollectionChanged;
        }

        private TileSetTemplate template = null;
        /// <summary>
        /// A new template rebuilds the settings panels, then both name properties are raised
        /// because they read from the template.
        /// </summary>
        public TileSetTemplate Template
        {
            get
            {
                return template;
            }
            set
            {
                if (template != value)
                {
                    template = value;
                    this.UpdateSettingsContent();

                    OnPropertyChanged("TemplateName");
                    OnPropertyChanged("TileSetName");
                }
            }
        }

        /// <summary>
        /// Reads as an empty string without a template; null writes and writes made before a
        /// template exists are ignored.
        /// </summary>
        public string TemplateName
        {
            get
            {
                if (Template != null)
                    return Template.DisplayName;

                return string.Empty;
            }
            set
            {
                if (value != null && Template != null)
                {
                    if (Template.DisplayName != value)
                    {
                        Template.DisplayName = value;
                        OnPropertyChanged("TemplateName");
                    }
                }
            }
        }

        /// <summary>
        /// Reads null without a template, which ValidateTileSetName reports as an empty name.
        /// </summary>
        public string TileSetName
        {
            get
            {
                if (Template != null)
                    return Template.TileLayer.DisplayName;

                return null;
            }
            set
            {
                if (Template != null && Template.TileLayer.DisplayName != value)
                {
                    Template.TileLayer.DisplayName = value;
                    OnPropertyChanged("TileSetName");
                }
            }
        }


        private object settingsContent;
        public object SettingsContent
        {
            get
            {
                return settingsContent;
            }
            set
            {
                if (settingsContent != value)
                {
                    settingsContent = value;
                    OnPropertyChanged("SettingsContent");
                }
            }
        }

        /// <summary>
        /// Wraps the template in an adapter and gives it to the first control whose CanServe
        /// accepts it, marked as a new template; that control's UI becomes SettingsContent and
        /// external controls linked to it are collected. With no template or no matching control,
        /// SettingsContent is cleared.
        /// </summary>
        private void UpdateSettingsContent()
        {
            if (Template == null)
            {
                SettingsContent = null;
                return;
            }

            var templateAdapter = Adapters.CreateAdapter(Template);

            var templateControls = uiPluginContainer.GetControlInterfaces<ITileSetTemplateControl>();
            var found = false;
            foreach (var templateControl in templateControls)
            {
                if (templateControl.CanServe(templateAdapter))
                {
                    found = true;
                    templateControl.TemplateIsNew = true;
                    templateControl.Serve(templateAdapter);
                    TryToFindExternalTemplate(templateControls, templateAdapter, templateControl);
                    SettingsContent = templateControl.Control;
                    break;
                }
            }
            if (!found)
            {
                SettingsContent = null;
            }
        }

        /// <summary>
        /// Adds the template only when one is set, but closes the dialog either way.
        /// </summary>
        private void StoreTemplate()
        {
            if (Template != null)
            {
                tileLayerManager.AddTemplate(Template);
            }

            Close();
        }

        /// <summary>
        /// Scans every control again and serves each one that accepts the adapter, implements
        /// IExternalTemplateControl and names the chosen control's plugin GUID as its associated
        /// plugin. The chosen control has to implement IPluginDescriptor, or the cast throws.
        /// </summary>
        private void TryToFindExternalTemplate(IList<ITileSetTemplateControl> templateControls, ITileSetTemplate templateAdapter, ITileSetTemplateControl parentPluginControl)
        {
            foreach (var templateControl in templateControls)
            {
                if (templateControl.CanServe(templateAdapter))
                {
                    var externalPlugin = templateControl as IExternalTemplateControl;
                    if (externalPlugin != null)
                    {
                        if (externalPlugin.AsociatedPluginGuid == ((IPluginDescriptor)parentPluginControl).PluginGuid)
                        {
                            templateControl.TemplateIsNew = true;
                            templateControl.Serve(templateAdapter);
                            this.AddExternalTemplateControl(templateControl);
                        }
                    }
                }
            }
        }

        public ObservableCollection<Control> ExternalParametersContent { get; }

        private void ExternalParametersContent_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("ExternalParametersContent");
        }

        /// <summary>
        /// A control already listed is skipped, so serving the same control twice does not
        /// duplicate its panel.
        /// </summary>
        private void AddExternalTemplateControl(ITileSetTemplateControl control)
        {
            if (!ExternalParametersContent.Contains(control.Control))
            {
                ExternalParametersContent.Add(control.Control);
            }
        }

        private bool isClosing;
        public bool IsClosing
        {
            get
            {
                return isClosing;
            }
            private set
            {
                if (isClosing != value)
                {
                    isClosing = value;
                    OnPropertyChanged("IsClosing");
                }
            }
        }

        public IMapsCommand StoreCommand { get; }

        /// <summary>
        /// IsClosing stops Closing from being raised twice, for example by repeated Store presses,
        /// until SetClosed clears it.
        /// </summary>
        private void Close()
        {
            if (!IsClosing)
            {
                IsClosing = true;
                if (Closing != null)
                    Closing(this, EventArgs.Empty);
            }
        }

        public void SetClosed()
        {
            IsClosing = false;
        }

        #region Validation

        private bool IsOkEnabled
        {
            get { return !HasErrors; }
        }

        /// <summary>
        /// Each rule pairs a message getter with a validity check; both call the same validator,
        /// each discarding the output it does not need.
        /// </summary>
        protected void AddRules()
        {
            Rules.Add("TileSetName", () =>
            {
                string error;
                ValidateTileSetName(TileSetName, out error);
                return error;
            }, () =>
            {
                string error;
                return ValidateTileSetName(TileSetName, out error);
            });

            Rules.Add("TemplateName", () =>
            {
                string error;
                ValidateDisplayName(TemplateName, out error);
                return error;
            }, () =>
            {
                string error;
                return ValidateDisplayName(TemplateName, out error);
            });
        }

        /// <summary>
        /// An empty name gives one message; otherwise any character from
        /// Path.GetInvalidFileNameChars gives the illegal-characters message with the list of
        /// invalid characters appended. Further bad characters rewrite the same text. StoreCommand
        /// is refreshed on each call so its enabled state follows the latest check.
        /// </summary>
        private bool ValidateTileSetName(string tileSetName, out string error)
        {
            bool valid = true;
            error = null;

            if (string.IsNullOrEmpty(tileSetName))
            {
                error = translationService.Translate("CreateTileSetTemplateViewModel.TemplateTileSetNameCannotBeEmpty");
                valid = false;
            }
            else
            {
                foreach (char c in tileSetName)
                {
                    if (Path.GetInvalidFileNameChars().Contains(c))
                    {
                        error = translationService.Translate("CreateTileSetTemplateViewModel.TileSetNameWithIllegalChars")
                            + FileNameHelper.GetInvalidCharsList();
                        valid = false;
                    }
                }
            }

            this.StoreCommand.RaiseCanExecuteChanged();
            return valid;
        }

        /// <summary>
        /// Checks emptiness, then uniqueness against the service's other templates, compared by
        /// Guid so the template being edited does not clash with itself. Example: a stored template
        /// named Survey with another Guid makes Survey invalid here. A duplicate message replaces
        /// an emptiness message, and Template must be set because its Guid is read.
        /// </summary>
        private bool ValidateDisplayName(string templateName, out string error)
        {
            bool valid = true;
            error = null;

            if (string.IsNullOrEmpty(templateName))
            {
                error = translationService.Translate("CreateTileSetTemplateViewModel.TemplateNameCannotBeEmpty");
                valid = false;
            }

            if (tileLayerManager.Templates.Where(template => template.Guid != this.Template.Guid).Any(template => template.DisplayName == templateName))
            {
                this.StoreCommand.RaiseCanExecuteChanged();
                error = translationService.Translate("CreateTileSetTemplateViewModel.TemplateNameAlreadyUsed");
                valid = false;
            }

            this.StoreCommand.RaiseCanExecuteChanged();
            return valid;
        }

        #endregion
    }
}
