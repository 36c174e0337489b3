// Stand-in for the application core's project: its name, description, GUID, versions, session history, holder and
// layer groups, the current layer, and the lookups and unique names over its layer tree. It reads and writes its
// project file as XML, with all that its layers hold (ProjectFileSerializer).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;

namespace Rendario.Applications.Perseus.Project
{
    public class PerseusProject : INotifyPropertyChanged
    {
        /// <summary>Projects older than this can no longer be opened.</summary>
        public static readonly Version LastSupportedProjectVersion = new Version(1, 0);

        private string displayName;
        private string description;
        private ILayer currentLayer;
        private HolderDefinition holderDefinition;

        public PerseusProject(Guid guid, string displayName, Version version)
        {
            Guid = guid;
            this.displayName = displayName;
            Version = version;
            LatestVersionUsed = version;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; set; }

        public string DisplayName
        {
            get { return displayName; }
            set { Set(ref displayName, value); }
        }

        public string Description
        {
            get { return description; }
            set { Set(ref description, value); }
        }

        /// <summary>The project folder.</summary>
        public string FileSystemLocation { get; set; }

        /// <summary>The version of the application that created the project.</summary>
        public Version Version { get; set; }

        /// <summary>The version of the application that saved the project last.</summary>
        public Version LatestVersionUsed { get; set; }

        public ObservableCollection<LayerGroup> LayerGroups { get; } = new ObservableCollection<LayerGroup>();

        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            set { Set(ref currentLayer, value); }
        }

        /// <summary>The holder layer: the project's layer group that is a holder, if any.</summary>
        public HolderLayer Holder
        {
            get { return LayerGroups.OfType<HolderLayer>().FirstOrDefault(); }
            set
            {
                if (value != Holder)
                {
                    foreach (var old in LayerGroups.OfType<HolderLayer>().ToList())
                    {
                        LayerGroups.Remove(old);
                    }
                    if (value != null)
                    {
                        LayerGroups.Add(value);
                    }
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Holder)));
                }
            }
        }

        public HolderDefinition HolderDefinition
        {
            get { return holderDefinition; }
            set
            {
                Guid previous = holderDefinition?.Guid ?? Guid.Empty;
                Set(ref holderDefinition, value);
                // The holder layer follows a change of definition: another definition places its holder, the empty one removes it.
                if (previous != (value?.Guid ?? Guid.Empty) && Holder?.HolderDefinition?.Guid != value?.Guid)
                {
                    Holder = value == null || value.IsEmpty ? null : new HolderLayer(value);
                }
            }
        }

        /// <summary>The viewer's field of view when the project was last saved.</summary>
        public FovRectangle LastFovRectangle { get; set; }

        /// <summary>The name of the computer the project was last aligned on.</summary>
        public string LastAlignedOn { get; set; }

        /// <summary>The sessions the project was opened in, oldest first.</summary>
        public List<Session> History { get; } = new List<Session>();

        public static string GetProjectFileSystemPath(LayerGroup owner, string name)
        {
            return Path.Combine(owner != null ? owner.ProjectFileSystemPath : "Layers", name);
        }

        /// <summary>The platform plug-in of the latest earlier session that knew one, or Guid.Empty.</summary>
        public Guid FindPreviousPlatform()
        {
            for (int i = History.Count - 2; i >= 0; i--)
            {
                if (History[i].Platform != Guid.Empty)
                {
                    return History[i].Platform;
                }
            }
            return Guid.Empty;
        }

        public void SetAlignedStatus()
        {
            LastAlignedOn = Environment.MachineName;
        }

        /// <summary>Every layer of the tree (groups included) of the given kind, parents before children.</summary>
        public IEnumerable<T> AllLayers<T>(bool visibleOnly = false)
        {
            return Flatten(LayerGroups).Where(l => !visibleOnly || (l.Visible && l.ParentVisible)).OfType<T>();
        }

        /// <summary>The layers of the groups that pass the filter, looking into those groups only.</summary>
        public IEnumerable<ILayer> AllLayers(Func<ILayerGroup, bool> groupFilter)
        {
            return LayerGroups.Where(groupFilter).SelectMany(g => g.Layers.SelectMany(l => l is ILayerGroup child ? (groupFilter(child) ? new[] { l }.Concat(Flatten(child.Layers)) : new ILayer[0]) : new[] { l }));
        }

        public ILayer FindLayer(Guid guid)
        {
            return AllLayers<ILayer>().FirstOrDefault(l => l.Guid == guid);
        }

        /// <summary>The group holding the layer, or null for a top-level group or an unknown layer.</summary>
        public ILayerGroup FindParentLayer(ILayer layer)
        {
            return AllLayers<ILayerGroup>().FirstOrDefault(g => g.Layers.Contains(layer));
        }

        /// <summary>The layer group holding the layer; the layer itself when it is a group and includeSelf is set.</summary>
        public LayerGroup FindOwnerGroup(ILayer layer, bool includeSelf)
        {
            if (includeSelf && layer is LayerGroup group)
            {
                return group;
            }
            return AllLayers<LayerGroup>().FirstOrDefault(g => g.Layers.Contains(layer));
        }

        public ILayer FindVisibleLayerByChannel(Guid channelGuid)
        {
            return AllLayers<ILayer>().FirstOrDefault(l => l is IMultiChannelVisibleLayer m && m.ChannelDefinitions.Any(c => c.Guid == channelGuid));
        }

        /// <summary>The group of the current layer; the first group when there is none, made when the project has no group.</summary>
        public LayerGroup GetCurrentLayerGroup()
        {
            var group = CurrentLayer as LayerGroup ?? (CurrentLayer != null ? FindOwnerGroup(CurrentLayer, false) : null) ?? LayerGroups.FirstOrDefault();
            if (group == null)
            {
                group = new LayerGroup { DisplayName = GetUniqueLayerName(null, "Group", true) };
                LayerGroups.Add(group);
            }
            return group;
        }

        /// <summary>
        /// The name, or the name with " (2)", " (3)", ... when another layer already has it: another layer of the
        /// group (the top-level groups for a null group), or of the whole project when projectWide is set.
        /// </summary>
        public string GetUniqueLayerName(ILayerGroup parent, string name, bool projectWide = false, ILayer layerToIgnore = null)
        {
            var others = projectWide ? AllLayers<ILayer>() : (parent != null ? parent.Layers : LayerGroups.Cast<ILayer>());
            var taken = new HashSet<string>(others.Where(l => l != layerToIgnore).Select(l => l.DisplayName), StringComparer.CurrentCultureIgnoreCase);
            string unique = name;
            for (int i = 2; taken.Contains(unique); i++)
            {
                unique = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", name, i);
            }
            return unique;
        }

        public void AssignUniqueLayerName(ILayerGroup parent, ILayer layer, bool projectWide = false)
        {
            layer.DisplayName = GetUniqueLayerName(parent, layer.DisplayName, projectWide, layer);
        }

        public XElement ToXml()
        {
            var file = new ProjectFileSerializer(FileSystemLocation, null);
            return new XElement("Project",
                new XAttribute("Guid", Guid),
                new XAttribute("Name", DisplayName ?? string.Empty),
                new XAttribute("Description", Description ?? string.Empty),
                new XAttribute("Version", Version),
                new XAttribute("LatestVersionUsed", LatestVersionUsed),
                new XAttribute("HolderType", HolderDefinition?.Guid ?? Guid.Empty),
                new XAttribute("LastAlignedOn", LastAlignedOn ?? string.Empty),
                new XAttribute("CurrentLayer", CurrentLayer?.Guid ?? Guid.Empty),
                new XElement("History", History.Select(s => s.ToXml())),
                file.Write("LastFovRectangle", LastFovRectangle, typeof(FovRectangle)),
                LayerGroups.Select(group => file.Write("LayerGroup", group, typeof(LayerGroup))).ToList());
        }

        /// <summary>Reads a project file's root element, whose paths are relative to the project folder; the project's holder definition is left for the caller to look up.</summary>
        public static PerseusProject FromXml(XElement element, string projectFolder, Func<Guid, HolderDefinition> findHolder)
        {
            var project = new PerseusProject((Guid)element.Attribute("Guid"), (string)element.Attribute("Name"), Version.Parse((string)element.Attribute("Version")))
            {
                Description = (string)element.Attribute("Description"),
                LatestVersionUsed = Version.Parse((string)element.Attribute("LatestVersionUsed")),
                LastAlignedOn = (string)element.Attribute("LastAlignedOn")
            };
            var file = new ProjectFileSerializer(projectFolder, findHolder);
            project.History.AddRange(element.Elements("History").Elements("Session").Select(Session.FromXml));
            project.LastFovRectangle = element.Element("LastFovRectangle") != null ? (FovRectangle)file.Read(element.Element("LastFovRectangle"), typeof(FovRectangle), null) : null;
            foreach (var group in element.Elements("LayerGroup"))
            {
                project.LayerGroups.Add((LayerGroup)file.Read(group, typeof(LayerGroup), null));
            }
            project.Holder?.OnLoaded();
            project.CurrentLayer = project.FindLayer((Guid)element.Attribute("CurrentLayer"));
            return project;
        }

        /// <summary>The layer and the layers it holds, parents before children.</summary>
        internal static IEnumerable<ILayer> Flatten(ILayer layer)
        {
            return Flatten(new[] { layer });
        }

        private static IEnumerable<ILayer> Flatten(IEnumerable<ILayer> layers)
        {
            foreach (var layer in layers)
            {
                yield return layer;
                if (layer is ILayerGroup group)
                {
                    foreach (var child in Flatten(group.Layers))
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// A copy of the layer and all it holds, as the project file would give it back, for another project folder:
        /// it and each layer in it have a new guid and folder. Holder definitions are shared with the original.
        /// </summary>
        internal static ILayer CopyLayer(ILayer layer, string sourceFolder, string targetFolder)
        {
            var file = new ProjectFileSerializer(sourceFolder, null);
            XElement element = file.Write("Layer", layer, typeof(ILayer));
            var guids = new Dictionary<string, string>();
            foreach (ILayer old in Flatten(layer))
            {
                Guid guid = Guid.NewGuid();
                guids[old.Guid.ToString()] = guid.ToString();
                guids[old.Guid.ToString("N")] = guid.ToString("N");
            }
            foreach (XElement value in element.Descendants().Where(e => !e.HasElements && guids.ContainsKey(e.Value)))
            {
                value.Value = guids[value.Value];
            }
            return (ILayer)new ProjectFileSerializer(targetFolder, file.FindWrittenHolder).Read(element, typeof(ILayer), null);
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>One opening of the project: when, on which computer and platform plug-in, with which version.</summary>
        public class Session
        {
            public Session(DateTime time, string machineName, Guid platform, Version version)
            {
                Time = time;
                MachineName = machineName;
                Platform = platform;
                Version = version;
            }

            public DateTime Time { get; }

            public string MachineName { get; }

            public Guid Platform { get; }

            public Version Version { get; }

            public XElement ToXml()
            {
                return new XElement("Session",
                    new XAttribute("Time", Time),
                    new XAttribute("Machine", MachineName),
                    new XAttribute("Platform", Platform),
                    new XAttribute("Version", Version));
            }

            public static Session FromXml(XElement element)
            {
                return new Session((DateTime)element.Attribute("Time"), (string)element.Attribute("Machine"), (Guid)element.Attribute("Platform"), Version.Parse((string)element.Attribute("Version")));
            }
        }
    }
}
