// Stand-in for the application core's user settings: keeps every setting in memory and in one plain XML file (one
// element a setting, one a project of the history), written at each change. It serves the settings interfaces
// whose members are plain values; ProjectSettings and ViewerSettings add the colour members on top of it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ApplicationSettings : IProjectHistory, IUserInterfaceSettings, IViewerFontSettings, IStitchingSettings, IUsageSettings,
        ILanguageSettings, IJobControlSettings, ILicensingBehaviorSettings, IScreenSaverSettings, INavigationSettings
    {
        private readonly string filePath;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly object sync = new object();
        private List<StitchingProfile> stitchingProfiles;

        /// <param name="filePath">The settings file; read when it exists, made at the first change.</param>
        public ApplicationSettings(string filePath)
        {
            this.filePath = filePath;
            if (File.Exists(filePath))
            {
                var root = XDocument.Load(filePath).Root;
                foreach (var setting in root.Elements("Setting"))
                {
                    values[(string)setting.Attribute("Name")] = setting.Value;
                }
                foreach (var project in root.Elements("Project"))
                {
                    Projects.Add(new ProjectInfo
                    {
                        Guid = (Guid)project.Attribute("Guid"),
                        DisplayName = (string)project.Attribute("Name"),
                        Description = (string)project.Attribute("Description"),
                        FileSystemLocation = (string)project.Attribute("Location")
                    });
                }
            }
            Projects.CollectionChanged += Projects_CollectionChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<ProjectInfo> Projects { get; } = new ObservableCollection<ProjectInfo>();

        /// <summary>The chosen project data folder (made when chosen), empty until one is chosen.</summary>
        public string ProjectDataFolder
        {
            get { return GetText(string.Empty); }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Directory.CreateDirectory(value);
                }
                SetText(value);
            }
        }

        public string DefaultProjectDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Maps Projects");

        public string ProjectDataFilename => GetText("Project.xml");

        public string ProjectLaunchFilename => ProjectDataFilename;

        public string DefaultImportProjectFolder
        {
            get { return GetText(DefaultProjectDataFolder); }
            set { SetText(value); }
        }

        public Guid DefaultHolderTypeGuid
        {
            get { return Guid.Parse(GetText(Guid.Empty.ToString())); }
            set { SetText(value.ToString()); }
        }

        public int InputsProfile
        {
            get { return GetInt(0); }
            set { SetInt(value); }
        }

        public Dictionary<string, string> InputProfiles { get; } = new Dictionary<string, string> { { "0", "Standard" } };

        public bool Use360ScanRotationFormat
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public double HolderAreasOpacity
        {
            get { return double.Parse(GetText("0.3"), CultureInfo.InvariantCulture); }
            set { SetText(value.ToString("R", CultureInfo.InvariantCulture)); }
        }

        public Point LastWindowPosition
        {
            get { return Point.Parse(GetText("0,0")); }
            set { SetText(value.ToString(CultureInfo.InvariantCulture)); }
        }

        public bool UseTransparencyCenterTile
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool UseTransparencyNeighborTiles
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public string CenterTileSelectedColor
        {
            get { return GetText(string.Empty); }
            set { SetText(value); }
        }

        public string NeighborTilesSelectedColor
        {
            get { return GetText(string.Empty); }
            set { SetText(value); }
        }

        public string FontFamily
        {
            get { return GetText("Segoe UI"); }
            set { SetText(value); }
        }

        public int FontSize
        {
            get { return GetInt(12); }
            set { SetInt(value); }
        }

        public bool BoldText
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool ItalicText
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool Autostitch
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool Autoalign
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        /// <summary>The stitching profiles to choose from, by name ('|' between them); the stand-in stitcher knows one.</summary>
        public List<StitchingProfile> StitchingProfiles => stitchingProfiles ?? (stitchingProfiles = GetText("Default").Split('|').Select(name => new StitchingProfile(name)).ToList());

        /// <summary>The chosen profile, kept by name; the first profile until one is chosen.</summary>
        public StitchingProfile StitchingPreset
        {
            get
            {
                string name = GetText(StitchingProfiles[0].Name);
                return StitchingProfiles.FirstOrDefault(p => p.Name == name);
            }
            set { SetText(value?.Name ?? string.Empty); }
        }

        public bool CropStitchedImage
        {
            get { return GetBool(true); }
            set { SetBool(value); }
        }

        public bool BlendStitchedTiles
        {
            get { return GetBool(true); }
            set { SetBool(value); }
        }

        public bool NormalizeBrightess
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public int? TargetImagePixelWidth
        {
            get { return GetText(string.Empty) == string.Empty ? (int?)null : GetInt(0); }
            set { SetText(value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty); }
        }

        public bool AddScaleBar
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool StitchToProject
        {
            get { return GetBool(true); }
            set { SetBool(value); }
        }

        public bool StitchToFile
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool UseCalculatedPositions
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool TrackUsage
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public string Language
        {
            get { return GetText("en-US"); }
            set { SetText(value); }
        }

        public bool EditTranslationsEnabled
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool HotKeysEnabled
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool ShowCompletedJobs
        {
            get { return GetBool(true); }
            set { SetBool(value); }
        }

        public bool TrialActivationPostponed
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool IsTrialStatusDialogHidden
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool IsTrialExpirationDialogHidden
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public bool ScreenSaverIsEnabled
        {
            get { return GetBool(false); }
            set { SetBool(value); }
        }

        public TimeSpan ScreenSaverTimeout
        {
            get { return TimeSpan.FromMinutes(GetInt(10)); }
            set { SetInt((int)value.TotalMinutes); }
        }

        /// <summary>Kept in memory only.</summary>
        public IList<TransformData> NavigationImageAlignment { get; set; }

        /// <summary>The stored text of a setting, or the default when it was never set.</summary>
        public string GetText(string defaultValue, [CallerMemberName] string name = null)
        {
            lock (sync)
            {
                return values.TryGetValue(name, out string value) ? value : defaultValue;
            }
        }

        /// <summary>Stores the text of a setting, writes the file and tells the PropertyChanged listeners.</summary>
        public void SetText(string value, [CallerMemberName] string name = null)
        {
            lock (sync)
            {
                if (values.TryGetValue(name, out string old) && old == value)
                {
                    return;
                }
                values[name] = value;
                Save();
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool GetBool(bool defaultValue, [CallerMemberName] string name = null) => bool.Parse(GetText(defaultValue.ToString(), name));

        private void SetBool(bool value, [CallerMemberName] string name = null) => SetText(value.ToString(), name);

        private int GetInt(int defaultValue, [CallerMemberName] string name = null) => int.Parse(GetText(defaultValue.ToString(CultureInfo.InvariantCulture), name), CultureInfo.InvariantCulture);

        private void SetInt(int value, [CallerMemberName] string name = null) => SetText(value.ToString(CultureInfo.InvariantCulture), name);

        private void Projects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (sync)
            {
                Save();
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            new XDocument(new XElement("Settings",
                values.Select(v => new XElement("Setting", new XAttribute("Name", v.Key), v.Value)),
                Projects.ToList().Select(p => new XElement("Project",
                    new XAttribute("Guid", p.Guid),
                    new XAttribute("Name", p.DisplayName ?? string.Empty),
                    new XAttribute("Description", p.Description ?? string.Empty),
                    new XAttribute("Location", p.FileSystemLocation ?? string.Empty))))).Save(filePath);
        }
    }
}
