/*
 * Backs an application settings page. It reads stored values from the configuration service into
 * private fields, lets bound properties edit them, and writes them back when Apply runs. Each
 * property setter marks the page dirty, and the IsDirty setter raises AreSettingsChanged. Failing
 * properties are kept as a set of names, and IsValid is true only while that set is empty. A few
 * edits take effect at once: a browsed data folder, turning usage tracking off, and a new default
 * annotation color, which recolors matching layers in the open project.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;

using Rendario.Applications.Common.Utils;
using Maps.UsageTracking;
using Rendario.Types;
using Maps.Common.PerseusBase.Settings;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
    public class ApplicationSettingsViewModel : ViewModelBase, ISettings

    {
        /// <summary>
        /// Inclusive bounds for both histogram tails. A value is rejected only if it is above 50 or
        /// below 0, so 0 and 50 themselves pass.
        /// </summary>
        private readonly Percentage histogramTailMin = new Percentage(0);
        private readonly Percentage histogramTailMax = new Percentage(50);

        /// <summary>
        /// Maps profile keys to display names. Each key is parsed with int.Parse to get the numeric
        /// profile id, so a non-numeric key throws in the constructor or in the InputProfileName
        /// setter.
        /// </summary>
        private readonly Dictionary<String, String> inputProfiles;
        private readonly IConfigurationService configService;
        private readonly IDialogService dialogService;
        private readonly IProjectService projectService;

        /// <summary>
        /// Names of properties whose last assigned value failed validation. It is a set, so a
        /// repeated failure of one property only notifies once.
        /// </summary>
        private readonly HashSet<String> errors;
        private readonly IHolderManagerService holderManagerService;

        /// <summary>
        /// Starting values, which ImportSettings overwrites from the stored settings.
        /// </summary>
        private int screenSaverTimeoutMinutes = 2;
        private bool screenSaverIsEnabled = true;
        
        private bool isDirty;
        private bool trackUsage;
        private bool newProjectEnabled;
        private Color cursorColor;
        private Color defaultAnnotationColor;
        private Color defaultSiteColor;
        private int inputsProfile;
        private String inputProfileName;
        private IList<string> inputProfileNames;

        private HolderDefinition defaultHolderType;
        private bool use360ScanRotationFormat;
        private Percentage histogramWhiteTail;
        private Percentage histogramBlackTail;
        
        public static ApplicationSettingsViewModel Create(IPerseusApplication application)
        {
            return new ApplicationSettingsViewModel(application);
        }

        public FontFormatViewModel FontFormatViewModel { get; }

        public ApplicationSettingsViewModel(IPerseusApplication application)
        {
            // Each color command opens a picker seeded with the current color and assigns the
            // result through the property. A cancelled or unchanged pick leaves the dirty flag
            // alone, because the setters ignore equal values.
            BrowseProjectDataFolderCommand = new MapsCommand(param => BrowseProjectDataFolder(), "BrowseProjectDataFolderCommand", false);
            PickCursorColorCommand = new MapsCommand(param => { CursorColor = PickColor(CursorColor); }, "PickCursorColorCommand", false);
            PickAnnotationColorCommand = new MapsCommand(param => { DefaultAnnotationColor = PickColor(DefaultAnnotationColor); }, "PickAnnotationColorCommand", false);
            PickSiteColorCommand = new MapsCommand(param => { DefaultSiteColor = PickColor(DefaultSiteColor); }, "PickSiteColorCommand", false);
            holderManagerService = MapsServices.GetService<IHolderManagerService>();
            configService = MapsServices.GetService<IConfigurationService>();
            dialogService = MapsServices.GetService<IDialogService>();
            projectService = MapsServices.GetService<IProjectService>();
            // Names are added in dictionary enumeration order. The entry whose key matches the
            // stored InputsProfile is assigned through the InputProfileName setter, which also
            // sets inputsProfile and marks the page dirty; ImportSettings clears that flag.
            InputProfileNames = new List<string>();
            inputProfiles = configService.GetSettings<IViewerSettings>().InputProfiles;
            foreach (String key in inputProfiles.Keys)
            {
                InputProfileNames.Add(inputProfiles[key]);
                if (int.Parse(key) == configService.GetSettings<IViewerSettings>().InputsProfile)
                {
                    InputProfileName = inputProfiles[key];
                }
            }
            // Reads ActiveMicroscopeManager, so it must be set. Only the holders available to the
            // active plugin, looked up by its plugin GUID, are listed.
            HolderTypeList = holderManagerService.GetHolderManager().GetHoldersAvailableToPlugin(application.ActiveMicroscopeManager.PluginGuid).Values.ToList();
            errors = new HashSet<string>();

            // The font view model starts from a new FontFormat, and ImportSettings fills in its
            // values. Its dirty events are relayed, so font edits set or clear IsDirty here.
            FontFormatViewModel = new FontFormatViewModel(new Common.Types.FontFormat());
            FontFormatViewModel.IsDirtyEvent += FontFormatViewModel_IsDirtyEvent;
        }

        /// <summary>
        /// Detaches the relay handler so the child view model no longer calls into this instance
        /// after disposal.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                FontFormatViewModel.IsDirtyEvent -= FontFormatViewModel_IsDirtyEvent;
            }

            base.OnDispose(disposing);
        }

        private void FontFormatViewModel_IsDirtyEvent(object sender, Rendario.EventArgs<bool> e)
        {
            // Copies the child's flag as it is, so a clean report from the font model clears
            // IsDirty even if other fields here were edited.
            this.IsDirty = e.Data;
        }

      
        /// <summary>
        /// Raises IsValid and AreSettingsChanged only when the name is newly added.
        /// </summary>
        private void AddError(string propertyName)
        {
            if (errors.Add(propertyName))
            {
                OnPropertyChanged(nameof(this.IsValid));
                OnAreSettingsChanged();
            }
        }

        /// <summary>
        /// Notifies only when the name was actually recorded, so a valid edit of a property that
        /// never failed raises nothing extra.
        /// </summary>
        private void RemoveError(string propertyName)
        {
            if (errors.Remove(propertyName))
            {
                OnPropertyChanged(nameof(this.IsValid));
                OnAreSettingsChanged();
            }
        }

        #region Implementation of ISettings

        /// <summary>
        /// Raised on every IsDirty assignment and on each change to the error set, so the host can
        /// recheck the dirty and valid state.
        /// </summary>
        public event EventHandler AreSettingsChanged;

        private void OnAreSettingsChanged()
        {
            AreSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes without checking IsValid and always reports Okay.
        /// </summary>
        public ApplySettingsResult Apply()
        {
            WriteSettings();
            return ApplySettingsResult.Okay;
        }

        /// <summary>
        /// Loads into the private fields instead of through the setters, so import does no dirty
        /// marking, range checks or layer recoloring. Notifications are raised afterwards in one
        /// batch. The timeout is cut to whole minutes: a stored 2.5-minute TimeSpan becomes 2.
        /// </summary>
        public void ImportSettings()
        {
            histogramWhiteTail = new Percentage(configService.GetSettings<IHistogramSettings>().WhiteTailPercent);
            histogramBlackTail = new Percentage(configService.GetSettings<IHistogramSettings>().BlackTailPercent);
            defaultHolderType = holderManagerService.GetHolderManager().GetHolderTypeByGuid(configService.GetSettings<IProjectSettings>().DefaultHolderTypeGuid);
            inputsProfile = configService.GetSettings<IViewerSettings>().InputsProfile;
            use360ScanRotationFormat = configService.GetSettings<IViewerSettings>().Use360ScanRotationFormat;
            cursorColor = configService.GetSettings<IViewerSettings>().CursorColor;
            defaultAnnotationColor = configService.GetSettings<IProjectSettings>().DefaultAnnotationColor;
            defaultSiteColor = configService.GetSettings<IProjectSettings>().DefaultSiteColor;
            FontFormatViewModel.SelectedSize = configService.GetSettings<IViewerFontSettings>().FontSize;
            FontFormatViewModel.FontString = configService.GetSettings<IViewerFontSettings>().FontFamily;
            FontFormatViewModel.BoldText = configService.GetSettings<IViewerFontSettings>().BoldText;
            FontFormatViewModel.ItalicText = configService.GetSettings<IViewerFontSettings>().ItalicText;
            screenSaverIsEnabled = configService.GetSettings<IScreenSaverSettings>().ScreenSaverIsEnabled;
            screenSaverTimeoutMinutes = (int)configService.GetSettings<IScreenSaverSettings>().ScreenSaverTimeout.TotalMinutes;
            trackUsage = configService.GetSettings<IUsageSettings>().TrackUsage;
            OnPropertyChanged(nameof(ScreenSaverIsEnabled));
            OnPropertyChanged(nameof(ScreenSaverTimeoutMinutes));
            OnPropertyChanged(nameof(HistogramWhiteTail));
            OnPropertyChanged(nameof(HistogramBlackTail));
            OnPropertyChanged(nameof(DefaultHolderType));
            // The InputProfileName getter is derived from inputsProfile, so this notification
            // picks up the newly imported profile id.
            OnPropertyChanged(nameof(InputProfileName));
            OnPropertyChanged(nameof(Use360ScanRotationFormat));
            OnPropertyChanged(nameof(CursorColor));
            OnPropertyChanged(nameof(DefaultAnnotationColor));
            OnPropertyChanged(nameof(DefaultSiteColor));
            OnPropertyChanged(nameof(TrackUsage));
            // Drops validation failures left from earlier edits, then marks the page clean last.
            // AreSettingsChanged, raised by the IsDirty setter, therefore fires after every field
            // and notification has been refreshed.
            errors.Clear();
            IsDirty = false;
        }

        /// <summary>
        /// Empty body; values are reloaded only through ImportSettings.
        /// </summary>
        public void RefreshSettings()
        {
        }
        /// <summary>
        /// Copies every edited value into the configuration service and clears the dirty flag.
        /// </summary>
        private void WriteSettings()
        {
            // Percentage raw values are narrowed to float for storage. DefaultHolderType must be
            // non-null here, because its Guid is read.
            configService.GetSettings<IHistogramSettings>().WhiteTailPercent = (float)HistogramWhiteTail.RawValue;
            configService.GetSettings<IHistogramSettings>().BlackTailPercent = (float)HistogramBlackTail.RawValue;
            configService.GetSettings<IProjectSettings>().DefaultHolderTypeGuid = DefaultHolderType.Guid;
            // The numeric profile id is stored, not the display name; the name is resolved again
            // through inputProfiles.
            configService.GetSettings<IViewerSettings>().InputsProfile = inputsProfile;
            configService.GetSettings<IViewerSettings>().Use360ScanRotationFormat = this.Use360ScanRotationFormat;
            configService.GetSettings<IViewerSettings>().CursorColor = CursorColor;
            configService.GetSettings<IProjectSettings>().DefaultAnnotationColor = DefaultAnnotationColor;
            configService.GetSettings<IProjectSettings>().DefaultSiteColor = DefaultSiteColor;

            configService.GetSettings<IViewerFontSettings>().FontFamily = FontFormatViewModel.FontString;
            configService.GetSettings<IViewerFontSettings>().FontSize = FontFormatViewModel.SelectedSize;
            configService.GetSettings<IViewerFontSettings>().BoldText = FontFormatViewModel.BoldText;
            configService.GetSettings<IViewerFontSettings>().ItalicText = FontFormatViewModel.ItalicText;

            configService.GetSettings<IScreenSaverSettings>().ScreenSaverIsEnabled = ScreenSaverIsEnabled;
            // Stored back as a whole-minute TimeSpan: 5 becomes five minutes.
            configService.GetSettings<IScreenSaverSettings>().ScreenSaverTimeout = TimeSpan.FromMinutes(ScreenSaverTimeoutMinutes);

            configService.GetSettings<IUsageSettings>().TrackUsage = TrackUsage;
            // Cleared after every value has been written, so listeners see a clean page only once
            // the configuration holds the edits.
            this.IsDirty = false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Opens a folder prompt that starts at the current setting, with My Computer as the root.
        /// On OK it writes the folder straight to the configuration service instead of staging it,
        /// so the page is not marked dirty and Apply is not needed.
        /// </summary>
        public void BrowseProjectDataFolder()
        {
            DirectoryPromptResults results = dialogService.PromptForDirectory(configService.GetSettings<IProjectSettings>().ProjectDataFolder, "Select default folder", true, Environment.SpecialFolder.MyComputer);
            if (results.Result == MessageDialog.Result.OK)
            {
                configService.GetSettings<IProjectSettings>().ProjectDataFolder = results.SelectedPath;
                OnPropertyChanged(nameof(ProjectDataFolderDisplay));
            }
        }
        
        #endregion       

        #region Public Access Properties

        /// <summary>
        /// Read live from configuration on each access, which is why the browse command raises this
        /// notification after writing.
        /// </summary>
        public string ProjectDataFolderDisplay => configService.GetSettings<IProjectSettings>().ProjectDataFolder;

        #endregion

        #region ISettings implementation

        /// <summary>
        /// The setter raises AreSettingsChanged on every assignment, even an unchanged one, but
        /// raises no PropertyChanged for IsDirty itself.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return isDirty;
            }
            private set
            {
                isDirty = value;
                OnAreSettingsChanged();
            }
        }

        #endregion
        #region Public Collection Properties

        public ICommand BrowseProjectDataFolderCommand { get; }

        /// <summary>
        /// Unlike most setters here, it does not compare old and new values, so assigning the same
        /// value still marks the page dirty. Switching off calls OptOut on the usage-tracking SDK
        /// right away, before Apply. Switching on makes no call here; the stored flag changes only
        /// on Apply.
        /// </summary>
        public bool TrackUsage
        {
            get
            {
                return trackUsage;
            }
            set
            {
                trackUsage = value;
                IsDirty = true;
                OnPropertyChanged(nameof(TrackUsage));
                if (!value)
                {
                    MapsServices.GetService<IRevulyticsService>().revulyticsSDK.OptOut();
                }
            }
        }

        /// <summary>
        /// Fetched from the usage-tracking SDK on every read. Nothing here raises a change
        /// notification for it.
        /// </summary>
        public string ClientID
        {
            get
            {
                return MapsServices.GetService<IRevulyticsService>().revulyticsSDK.GetClientID();
            }
        }
        public bool NewProjectEnabled
        {
            get
            {
                return newProjectEnabled;
            }

            private set
            {
                newProjectEnabled = value;
                OnPropertyChanged(nameof(NewProjectEnabled));
            }
        }

        #endregion

        #region Cursor Color Collection Properties

        public ICommand PickCursorColorCommand { get; }

        /// <summary>
        /// Settable only inside this class, through the cursor color command.
        /// </summary>
        public Color CursorColor
        {
            get
            {
                return cursorColor;
            }
            private set
            {
                if (cursorColor != value)
                {
                    cursorColor = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(CursorColor));
                }
            }
        }

        #endregion

        #region Default Annotation Color Collection Properties

        public ICommand PickAnnotationColorCommand { get; }

        /// <summary>
        /// A change recolors matching layers of the open project right away, through
        /// ChangeLayersWithDefaultColor with the previous color. The stored default is only written
        /// by Apply.
        /// </summary>
        public Color DefaultAnnotationColor
        {
            get
            {
                return defaultAnnotationColor;
            }
            set
            {
                if (defaultAnnotationColor != value)
                {
                    // Kept so layers still showing the old default can be found after the field is
                    // overwritten.
                    var oldAnnotationColor = defaultAnnotationColor;
                    defaultAnnotationColor = value;
                    this.IsDirty = true;
                    OnPropertyChanged(nameof(DefaultAnnotationColor));
                    ChangeLayersWithDefaultColor(oldAnnotationColor);
                }
            }
        }

        #region Site Color Properties

        public ICommand PickSiteColorCommand { get; }

        public Color DefaultSiteColor
        {
            get
            {
                return defaultSiteColor;
            }
            set
            {
                if (defaultSiteColor != value)
                {
                    defaultSiteColor = value;
                    this.IsDirty = true;
                    OnPropertyChanged(nameof(DefaultSiteColor));
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns the chosen color on OK and initialColor on any other result. The callers'
        /// equality checks turn that returned initialColor into a no-op.
        /// </summary>
        private Color PickColor(Color initialColor)
        {
            ColorPromptResults results = dialogService.PromptForColor(initialColor);
            if (results.Result == MessageDialog.Result.OK)
            {
                return results.Color;
            }
            return initialColor;
        }
        #endregion

        #region Validation

        public bool IsValid
        {
            get { return errors.Count == 0; }
        }

        #endregion

        #region Public Collection Properties

        /// <summary>
        /// The getter ignores inputProfileName and resolves the name from the numeric
        /// inputsProfile, returning null when no key matches. Example: with inputsProfile 2 and key
        /// "2" mapped to "Profile B", it returns "Profile B".
        /// </summary>
        public String InputProfileName
        {
            get
            {
                foreach (String key in inputProfiles.Keys) {
                    if(key.Equals(this.inputsProfile.ToString()))
                    {
                        return inputProfiles[key];
                    }
                }
                return null;
            }
            set
            {
                // Compares against the cached name, not the getter's result. The first key whose
                // name equals the new value sets inputsProfile, so duplicate names resolve to
                // whichever key comes first. A name with no key leaves inputsProfile unchanged but
                // still marks the page dirty.
                if (inputProfileName != value)
                {
                    inputProfileName = value;
                    foreach (String key in inputProfiles.Keys)
                    {
                        if (inputProfiles[key] == inputProfileName)
                        {
                            inputsProfile = int.Parse(key);
                            break;
                        }
                    }
                    this.IsDirty = true;
                    OnPropertyChanged(nameof(InputProfileName));
                }
            }
        }

        public IList<String> InputProfileNames
        {
            get
            {
                return inputProfileNames;
            }
            set
            {
                // For a List<T>, Equals compares references, so assigning a new list with the same
                // names still raises a notification.
                if (!Equals(inputProfileNames, value))
                {
                    inputProfileNames = value;
                    OnPropertyChanged(nameof(InputProfileNames));
                }
            }
        }

        #endregion

        #region Holder Type PublicCollections

        public List<HolderDefinition> HolderTypeList { get; }

        /// <summary>
        /// Compared by Guid, so choosing another instance of the same holder type is ignored. Both
        /// the current and the new value must be non-null for the comparison.
        /// </summary>
        public HolderDefinition DefaultHolderType
        {
            get { return defaultHolderType; }
            set
            {
                if (defaultHolderType.Guid != value.Guid)
                {
                    defaultHolderType = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(DefaultHolderType));
                }
            }
        }

        #endregion
        #region Histogram
        
        /// <summary>
        /// Marks the page dirty on every assignment, with no equality check.
        /// </summary>
        public bool Use360ScanRotationFormat
        {
            get { return use360ScanRotationFormat; }
            set
            {
                use360ScanRotationFormat = value;
                IsDirty = true;
                OnPropertyChanged(nameof(Use360ScanRotationFormat));
            }
        }
        /// <summary>
        /// The range check runs before the field is written. A value outside 0 to 50, such as 60,
        /// keeps the previous value, records the property as failing, clears the dirty flag and
        /// throws ValidationException. A valid value such as 25 is stored, marks the page dirty and
        /// removes any earlier failure.
        /// </summary>
        public Percentage HistogramWhiteTail
        {
            get { return histogramWhiteTail; }
            set
            {
                if (histogramWhiteTail != value)
                {
                    if (value > histogramTailMax || value < histogramTailMin)
                    {
                        IsDirty = false;
                        AddError(nameof(HistogramWhiteTail));
                        throw new ValidationException(string.Format("Must be between {0} and {1}", histogramTailMin, histogramTailMax));
                    }
                    histogramWhiteTail = value;
                    IsDirty = true;
                    RemoveError(nameof(HistogramWhiteTail));
                    OnPropertyChanged(nameof(HistogramWhiteTail));
                }
            }
        }
        /// <summary>
        /// Same rules as HistogramWhiteTail, tracked under its own error name, so each tail fails
        /// and recovers on its own.
        /// </summary>
        public Percentage HistogramBlackTail
        {
            get { return histogramBlackTail; }
            set
            {
                if (histogramBlackTail != value)
                {
                    if (value > histogramTailMax || value < histogramTailMin)
                    {
                        IsDirty = false;
                        AddError(nameof(HistogramBlackTail));
                        throw new ValidationException(string.Format("Must be between {0} and {1}", histogramTailMin, histogramTailMax));
                    }
                    histogramBlackTail = value;
                    IsDirty = true;
                    RemoveError(nameof(HistogramBlackTail));
                    OnPropertyChanged(nameof(HistogramBlackTail));
                }
            }
        }
        

        #endregion

        #region Screen Saver

        /// <summary>
        /// No range check; Apply writes the value as a whole-minute TimeSpan.
        /// </summary>
        public int ScreenSaverTimeoutMinutes
        {
            get { return screenSaverTimeoutMinutes; }
            set
            {
                if (screenSaverTimeoutMinutes != value)
                {
                    screenSaverTimeoutMinutes = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(ScreenSaverTimeoutMinutes));
                }
            }
        }

        public bool ScreenSaverIsEnabled
        {
            get { return screenSaverIsEnabled; }
            set
            {
                if (screenSaverIsEnabled != value)
                {
                    screenSaverIsEnabled = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(ScreenSaverIsEnabled));
                }
            }
        }
        
        /// <summary>
        /// Annotation layers in the current layer group whose color equals the old default are
        /// given the new default, and layers with other colors keep theirs. Only layers whose
        /// runtime type is exactly AnnotationLayer match, so subclasses are skipped.
        /// </summary>
        private void ChangeLayersWithDefaultColor(Color oldAnnotationColor)
        {
            // This is null when there is no project service or no current project, and the check
            // below then returns early.
            IEnumerable<AnnotationLayer> layers = projectService?.CurrentProject?.GetCurrentLayerGroup().Layers.Where(x => x.GetType() == typeof(AnnotationLayer)).Cast<AnnotationLayer>();
            // Layers hold System.Drawing colors while these settings hold WPF colors, so the old
            // color is rebuilt from its ARGB bytes for an exact comparison.
            IEnumerable<AnnotationLayer> layersToBeChanged = layers?.Where(t => t.Color == System.Drawing.Color.FromArgb(oldAnnotationColor.A, oldAnnotationColor.R, oldAnnotationColor.G, oldAnnotationColor.B));
            if (layersToBeChanged == null)
            {
                return;
            }

            // The filter is lazy, so each layer's color is tested just before that layer is
            // recolored; a recolored layer is not revisited.
            foreach (AnnotationLayer layer in layersToBeChanged)
            {
                layer.Color = System.Drawing.Color.FromArgb(this.DefaultAnnotationColor.A, this.DefaultAnnotationColor.R,
                    this.DefaultAnnotationColor.G, this.DefaultAnnotationColor.B);
            }
        }



        #endregion
    }
}
