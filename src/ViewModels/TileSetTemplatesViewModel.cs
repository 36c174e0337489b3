using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
namespace Maps.UI.ViewModels
{
    /// <summary>
    ///     View model for the Tile Set Templates window.
    /// </summary>
    public class TileSetTemplatesViewModel : CurrentTemplateViewModelBase, IClosing
    {
        private readonly IUIPluginContainer uiPluginContainer;

        private readonly IMicroscopeManager microscopeManager;
        private readonly IDispatcherService dispatcherService;

        private string currentMode;
        private string currentTemplateName;
        private string currentTileSetName;
        private object settingsContent;

        private bool deleteEnabled;
        private bool setDefaultEnabled;
        private bool isNameEditable;
        private ICollectionView templatesForMode;
         

        /// <summary>
        ///     Gets the list of the HolderTemplateDefaultViewModel viewmodel of the raw image holders managed by the
        ///     HolderManager service.
        /// </summary>
        public List<HolderTemplateDefaultViewModel> DefaultsForHoldersCollection { get; } =
            new List<HolderTemplateDefaultViewModel>();

        /// <summary>
        ///     Initializes a new instance of the <see cref="TileSetTemplatesViewModel" /> class.
        /// </summary>
        /// <param name="activeTileLayerManager">
        ///     An instance of <see cref="ITileLayerManager" /> which provides the services for
        ///     recording and accessing TileSetTemplate objects.
        /// </param>
        /// <param name="microscopeManager">
        ///     An instance of <see cref="IMicroscopeManager" /> which provides the services for
        ///     recording and accessing the information about current microscope.
        /// </param>
        public TileSetTemplatesViewModel(ITileLayerManager activeTileLayerManager, IMicroscopeManager microscopeManager)
            : base(activeTileLayerManager)
        {
            
            uiPluginContainer = MapsServices.GetService<IUIPluginContainer>();
            this.microscopeManager = microscopeManager;
            dispatcherService = MapsServices.GetService<IDispatcherService>();

            DeleteCommand = new MapsCommand(_ => DeleteCurrentTemplate());
            SetDefaultCommand = new MapsCommand(_ => SetDefault());
            ImportTemplatesCommand = new MapsCommand(_ => ImportTemplates());
            ExportTemplatesCommand = new MapsCommand(_ => ExportTemplates());
             
            // Must exist before Initialize, which can select a template and fill this collection.
            ExternalParametersContent = new ObservableCollection<Control>();

            Initialize();

            // The default view is shared with any other binding to Templates, so the filter and
            // sort apply there as well.
            TemplatesForMode = CollectionViewSource.GetDefaultView(Templates);
            // Default templates sort first, then factory templates.
            TemplatesForMode.SortDescriptions.Add(new SortDescription(nameof(TileSetTemplate.IsDefault),
                ListSortDirection.Descending));
            TemplatesForMode.SortDescriptions.Add(new SortDescription(nameof(TileSetTemplate.IsFactory),
                ListSortDirection.Descending));
            // The filter reads CurrentMode at refresh time, so the view is refreshed whenever the
            // mode changes.
            TemplatesForMode.Filter = item => ((TileSetTemplate)item).Mode == CurrentMode;

            // Setting the mode refreshes the filtered view and selects its first template.
            CurrentMode = microscopeManager.CurrentMode;

            this.microscopeManager.CurrentModeChanged += OnCurrentModeChanged;
            AddRules();
        }

        private IDialogService DialogService => MapsServices.GetService<IDialogService>();

        private IDialogFactoryService DialogFactoryService => MapsServices.GetService<IDialogFactoryService>();

        private static IHolderManagerService holderManagerService => MapsServices.GetService<IHolderManagerService>();

        /// <summary>
        ///     Gets all the available modes.
        /// </summary>
        public IList<string> AvailableModes
        {
            get
            {
                if (microscopeManager == null)
                {
                    return new List<string>();
                }



                return microscopeManager.GetAvailableModes();
            }
        }

        /// <summary>
        ///     Initialize CurrentTemplate to the first available one or update the settings content widget if there is already a
        ///     valid
        ///     CurrentTemplate.
        /// </summary>
        public void InitializeCurrentTemplate()
        {
            // Selects the first template of the current mode; otherwise only the settings view is
            // rebuilt.
            if (CurrentTemplate == null && Templates.Any(t => t.Mode == CurrentMode))
            {
                CurrentTemplate = Templates.First(t => t.Mode == CurrentMode);
            }
            else
            {
                UpdateSettingsContent();
            }



            UpdateDefaultHolderTemplates();
        }

        /// <summary>
        ///     Update the settings widget to base on the CurrentTemplate.
        /// </summary>
        private void UpdateSettingsContent()
        {
            if (CurrentTemplate == null)
            {
                SettingsContent = null;
                return;
            }

            var templateAdapter = Adapters.CreateAdapter(CurrentTemplate);

            var templateControls = uiPluginContainer.GetControlInterfaces<ITileSetTemplateControl>();
            var templateFound = false;

            // Only the first control that can serve the template is used as the main settings
            // view.
            foreach (var templateControl in templateControls)
            {
                if (!templateControl.CanServe(templateAdapter)) continue;
                templateFound = true;
                templateControl.Serve(templateAdapter);

                // External controls must be gathered before SettingsContent changes, so both are
                // updated together.
                TryToFindExternalTemplate(templateControls, templateAdapter, templateControl);
                SettingsContent = templateControl.Control;
                break;
            }

            if (!templateFound)
            {
                SettingsContent = null;
            }
        }
        
        /// <summary>
        ///     Update the name-static fields.
        /// </summary>
        private void UpdateNames()
        {
            currentTemplateName = CurrentTemplate?.DisplayName;
            currentTileSetName = CurrentTemplate?.TileLayer.DisplayName;
            OnPropertyChanged(nameof(CurrentTemplateName));
            OnPropertyChanged(nameof(CurrentTileSetName));
        }

        /// <summary>
        ///     Try to find a template generated for the external plugin to integrate it properly with the settings content.
        /// </summary>
        /// <param name="templateControls">computed template controls</param>
        /// <param name="templateAdapter">currently available template</param>
        /// <param name="parentPluginControl">control associated with the main plugin</param>
        private void TryToFindExternalTemplate(IList<ITileSetTemplateControl> templateControls,
            ITileSetTemplate templateAdapter, ITileSetTemplateControl parentPluginControl)
        {
            ExternalParametersContent.Clear();
            foreach (var control in templateControls)
            {
                if (!control.CanServe(templateAdapter)) continue;
                // Adds a control only if it is external, tied to the main plugin, and has stored
                // parameters in the current template.
                if (!(control is IExternalTemplateControl externalControl ))continue;
                                   if (externalControl.AsociatedPluginGuid != parentPluginControl.PluginGuid ||
                    !CurrentTemplate.ExternalPluginParameters.ContainsKey(externalControl.PluginGuid)) continue;

                control.TemplateIsNew = false;
                control.Serve(templateAdapter);
                AddExternalTemplateControl(control);
            }
        }

        /// <summary>
        /// MoveCurrentToFirst respects the sort, so a default template of the mode is chosen first;
        /// an empty view gives a null template.
        /// </summary>
        private void UpdateTemplatesForMode()
        {
            TemplatesForMode.Refresh();
            TemplatesForMode.MoveCurrentToFirst();
            CurrentTemplate = (TileSetTemplate)TemplatesForMode.CurrentItem;
        }

        /// <summary>
        ///     Processes updating of CurrentTemplate.TemplateMode property which affects tileset converter mode in base model.
        /// </summary>
        protected override void UpdateTemplateMode()
        {
            base.UpdateTemplateMode();
            UpdateTemplatesForMode();
        }

        /// <summary>
        ///     Gets or sets the current microscope mode.
        /// </summary>
        public string CurrentMode
        {
            get => currentMode;
            set
            {
                if (currentMode == value) return;
                currentMode = value;
                UpdateTemplatesForMode();
                OnPropertyChanged(nameof(CurrentMode));
            }
        }

        /// <summary>
        ///     Gets or sets the current template name
        /// </summary>
        public string CurrentTemplateName
        {
            get => currentTemplateName ?? string.Empty;
            set
            {
                if (value == null)
                {
                    return;
                }

                currentTemplateName = value;

                // The typed text is always kept for validation, but reaches the template only when
                // it is non-empty and unique.
                if (CurrentTemplate != null &&
                    CurrentTemplate.DisplayName != value &&
                    ValidateDisplayNameNotDuplicate(value) &&
                    !string.IsNullOrEmpty(value))
                {
                    
                    CurrentTemplate.DisplayName = value;
                }

                OnPropertyChanged(nameof(CurrentTemplateName));
            }
        }

        /// <summary>
        ///     Gets or sets the tile set name.
        /// </summary>
        public string CurrentTileSetName
        {
            get => currentTileSetName ?? string.Empty;
            set
            {
                if (value == null)
                {
                    return;
                }

                currentTileSetName = value;

                // we don't need to check for collisions here
                if (CurrentTemplate != null
                 && CurrentTemplate.TileLayer.DisplayName != value &&
                    ValidateName(value))
                {
                    CurrentTemplate.TileLayer.DisplayName = value;
                }

                OnPropertyChanged(nameof(CurrentTileSetName));
            }
        }


        private void OnCurrentModeChanged(object sender, EventArgs e)
        {
            // Mode changes may come from another thread; Invoke applies them synchronously on the
            // UI thread.
            dispatcherService.Invoke(() =>
            {
                CurrentMode = microscopeManager.CurrentMode;
                OnPropertyChanged(nameof(AvailableModes));
            });
        }

        /// <summary>
        ///     Gets or sets the current template being set up.
        /// </summary>
        public override TileSetTemplate CurrentTemplate
        {
            get => base.CurrentTemplate;
            set
            {
                if (base.CurrentTemplate == value)
                {
                    return;
                }



                base.CurrentTemplate = value;
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // Factory templates are read-only by name; default and factory templates cannot be
            // deleted.
            IsNameEditable = CurrentTemplate != null && !CurrentTemplate.IsFactory;
            DeleteEnabled = CurrentTemplate != null && !CurrentTemplate.IsDefault && !CurrentTemplate.IsFactory;
            SetDefaultEnabled = CurrentTemplate != null && !CurrentTemplate.IsDefault;
            UpdateSettingsContent();
            UpdateNames();
        }

        private void UpdateDefaultHolderTemplates()
        {
            DefaultsForHoldersCollection.Clear();

            // Each holder is offered only the templates of the current mode.
            var templatesForCurrentMicroscope = Templates.Where(t => t.Mode == CurrentMode).ToList();

            var holdersAvailableToPlugin = holderManagerService.GetHolderManager()
                .GetHoldersAvailableToPlugin(microscopeManager.PluginGuid).Values.ToList();

            foreach (var holder in holdersAvailableToPlugin)
            {
                // Holders with no name are skipped.
                if (string.IsNullOrEmpty(holder.Name))
                {
                    continue;
                }

                DefaultsForHoldersCollection.Add(new HolderTemplateDefaultViewModel(holder,
                    templatesForCurrentMicroscope, tileLayerService));
            }

            OnPropertyChanged(nameof(DefaultsForHoldersCollection));
        }

        private void AddExternalTemplateControl(ITileSetTemplateControl control)
        {

            // The same control can match again on a later refresh, so duplicates are not added.
            if (!ExternalParametersContent.Contains(control.Control))
            {
                ExternalParametersContent.Add(control.Control);
            }
        }

        /// <summary>
        ///     Gets or sets the settings content.
        /// </summary>
        public object SettingsContent
        {
            get => settingsContent;
            set
            {
                if (settingsContent != value)
                {
                    settingsContent = value;
                    OnPropertyChanged(nameof(SettingsContent));
                }
            }
        }


        public ObservableCollection<Control> ExternalParametersContent { get; }

        /// <summary>
        ///     Gets the DeleteCommand command.
        /// </summary>
        public IMapsCommand DeleteCommand { get; }

        /// <summary>
        ///     Gets or sets a value indicating whether the DeleteCommand command is enabled.
        /// </summary>
        public bool DeleteEnabled
        {
            get => deleteEnabled;
            set
            {
                if (deleteEnabled != value)
                {
                    deleteEnabled = value;
                    OnPropertyChanged(nameof(DeleteEnabled));
                }
            }
        }

        /// <summary>
        ///     Gets the SetDefaultCommand command.
        /// </summary>
        public IMapsCommand SetDefaultCommand { get; }

        /// <summary>
        ///     Gets or sets a value indicating whether the SetDefaultCommand command is enabled.
        /// </summary>
        public bool SetDefaultEnabled
        {
            get => setDefaultEnabled;
            set
            {
                if (setDefaultEnabled != value)
                {
                    setDefaultEnabled = value;
                    OnPropertyChanged(nameof(SetDefaultEnabled));
                }
            }
        }

        /// <summary>
        ///     Gets the ImportTemplatesCommand command.
        /// </summary>
        public IMapsCommand ImportTemplatesCommand { get; }

        /// <summary>
        ///     Gets the ExportTemplatesCommand command.
        /// </summary>
        public IMapsCommand ExportTemplatesCommand { get; }

        /// <summary>
        ///     Gets or sets a value indicating whether name can be edited.
        /// </summary>
        public bool IsNameEditable
        {
            get => isNameEditable;
            set
            {
                if (isNameEditable != value)
                {
                    isNameEditable = value;
                    OnPropertyChanged(nameof(IsNameEditable));
                }
            }
        }

        /// <summary>
        ///     Removes the current template.
        /// </summary>
        private void DeleteCurrentTemplate()
        {
            if (CurrentTemplate.IsDefault)
            {
                throw new InvalidOperationException("Cannot delete the default template.");
            }

            tileLayerService.RemoveTemplate(CurrentTemplate);
        }

        /// <summary>
        ///     Sets the current template as default.
        /// </summary>
        private void SetDefault()
        {
            if (!CurrentTemplate.IsDefault)
            {
                // Clears the default flag only within the current mode, so each mode keeps its own
                // default.
                foreach (TileSetTemplate template in TemplatesForMode)
                {
                    template.IsDefault = false;
                }

                CurrentTemplate.IsDefault = true;
                // UpdateState refreshes the button states, because the template just became
                // default.
                tileLayerService.ActiveTemplate = CurrentTemplate;

                UpdateState();
            }
        }

        /// <summary>
        ///     Asks user for file to import templates from proceeds with import.
        /// </summary>
        private void ImportTemplates()
        {
            const string filter = "Template files (*.xml)|*.xml";
            const string defaultExtension = "xml";

            FilePromptResults result = DialogService.PromptForOpenFile(filter: filter, defaultExtension: defaultExtension);
            // Import replaces every template, so the user must confirm before the file is read.
            if (result.Result != Result.OK || !PermissionToReplaceAvailableTemplates())
            {
                return;
            }

            try
            {
                tileLayerService.ImportTemplates(result.SelectedFilename);
            }
            catch (TemplateFileLoadFailedException ex)
            {
                // A load failure is shown as a warning; other errors are logged and reported as
                // unexpected.
                DialogService.ShowMessage("Import failed", ex.Message, icon: DialogIcon.Warning);
            }
            catch (Exception ex)
            {
                const string message = "Error importing templates.";
                Log.Error(message, ex);
                DialogService.ShowUnexpectedError("Template import failed. " + ex.Message, ex, true);
            }
        }

        /// <summary>
        ///     Asks user if replacing available templates is intended.
        /// </summary>
        /// <returns>
        ///     True if replacing available templates is permitted,
        ///     otherwise false.
        /// </returns>
        private bool PermissionToReplaceAvailableTemplates()
        {
            var firstPartOfMessage = @"Warning: all currently available Tile Set Templates will be replaced.";
            const string secondPartOfMessage = "Do you want to continue?";

            var message = firstPartOfMessage + Environment.NewLine + secondPartOfMessage;

            IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> messageBox =
                DialogFactoryService.CreateSimpleMessageBoxDialog("Warning", message,
                    ButtonPreset.YesNo, DialogIcon.Question);
            DialogService.ShowCustomDialog(messageBox);

            return messageBox.Result == Result.Yes;
        }

        /// <summary>
        ///     Asks user for file to export templates to proceeds with export.
        /// </summary>
        private void ExportTemplates()
        {
            // The default file name is the microscope model and version followed by today's date
            // as yy-MM-dd.
            var defaultFileName = string.Format("{0}_{1}_{2}", microscopeManager.MicroscopeModel,
                microscopeManager.MicroscopeVersion, DateTime.Now.ToString("yy-MM-dd"));
            const string filter = "Template files (*.xml)|*.xml";
            const string defaultExtension = "xml";

            var result = DialogService.PromptForSaveFile(filter: filter, defaultExtension: defaultExtension,
                defaultFileName: defaultFileName, overwritePromt: true);

            if (result.Result != Result.OK)
            {
                return;
            }

            try
            {
                tileLayerService.ExportTemplates(result.SelectedFilename, true);
            }
            catch (Exception ex)
            {
                const string message = "Error exporting templates";

                Log.Error(message, ex);
                var userMessage = Environment.NewLine;

                // Adds a user-facing detail only when the exception carries one under
                // "UserMessage".
                if (ex.Data.Contains("UserMessage"))
                {
                    userMessage += ex.Data["UserMessage"]?.ToString();
                }

                DialogService.ShowUnexpectedError("Template export failed. " + userMessage, ex, true);
            }
        }

        /// <summary>
        ///     Chooses the default template from the current template list.
        /// </summary>
        protected override void SelectDefaultTemplate()
        {
            if (microscopeManager != null)
            {
                // SingleOrDefault throws if a mode has more than one default template and returns
                // null when it has none.
                CurrentTemplate = Templates.SingleOrDefault(t => t.IsDefault && t.Mode == microscopeManager.CurrentMode);
            }
        }

        public ICollectionView TemplatesForMode
        {
            get => templatesForMode;
            private set
            {
                if (templatesForMode == value) return;
                templatesForMode = value;
                OnPropertyChanged(nameof(TemplatesForMode));
            }
        }

        protected void AddRules()
        {
            Rules.Add(nameof(CurrentTileSetName), () => "Tile set name cannot be empty or contain any of these characters: " +
                FileNameHelper.GetInvalidCharsList(), () => ValidateName(CurrentTileSetName));
            // Both template-name rules are registered under the same property, so each can report
            // its own message.
            Rules.Add(nameof(CurrentTemplateName), () => "Template name cannot be empty",
                () => !string.IsNullOrEmpty(CurrentTemplateName));
            Rules.Add(nameof(CurrentTemplateName), () => "There is already a template with the same name. Please pick different name.",
                () => ValidateDisplayNameNotDuplicate(CurrentTemplateName));
        }

        private bool ValidateName(string name)
        {
            if (CurrentTemplate == null)
            {
                return true;
            }



            // Factory template names are not checked for empty or invalid file-name characters.
            if (!CurrentTemplate.IsFactory)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }



                if (name.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
                {
                    return false;
                }
            }



            return true;
        }

        private bool ValidateDisplayNameNotDuplicate(string templateName)
        {
            if (CurrentTemplate == null)
            {
                return true;
            }



            // Excludes the current template by Guid so its own name is not treated as a duplicate;
            // the check covers all modes.
            return !Templates.Where(template => template.Guid != CurrentTemplate.Guid)
                .Any(template => template.DisplayName == templateName);
        }

        /// <summary>
        ///     Gets or sets a value indicating whether the window is closing after cancel button was clicked.
        /// </summary>
        public bool IsClosing
        {
            get => isClosing;
            private set
            {
                if (isClosing != value)
                {
                    isClosing = value;
                    OnPropertyChanged(nameof(IsClosing));
                }
            }
        }

        /// <summary>
        ///     Occurs when the window should close.
        /// </summary>
        public event EventHandler Closing;
        private bool isClosing;

        /// <summary>
        ///     Called when the cancel command notifies that the window should close.
        /// </summary>
        private void Close()
        {
            // Prevents raising Closing again until the view calls SetClosed.
            if (IsClosing)
            {
                return;
            }

            IsClosing = true;

            Closing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Called by the view to finish the closure process set up by <see cref="TileSetTemplatesViewModel.Close" />.
        /// </summary>
        public void SetClosed()
        {
            IsClosing = false;
        }

        /// <summary>
        ///     Disposes this instance.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                microscopeManager.CurrentModeChanged -= OnCurrentModeChanged;
            }

            base.OnDispose(disposing);
        }
    }
}
