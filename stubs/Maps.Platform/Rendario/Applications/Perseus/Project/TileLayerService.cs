// Stand-in for the application core's tile layer service: keeps the tile set templates in memory with the active one and the defaults per holder, copies tile sets with their tiles' files (and pyramids), and writes and reads tile grids (.gridx) and templates as XML with their plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Templates are kept only in memory. Adding or removing one raises its own event and then
    /// TemplatesChanged, and removing the active template clears it first. CopyTileLayerToTemplate
    /// swaps in a copy that keeps the old template's Guid, name and flags. A holder with no default
    /// gives Guid.Empty. Grids are written to and read from a Grid element; a missing plugin Guid
    /// reads back as Guid.Empty, missing Planes or TimeFrames as 1, and missing spacing or rotation
    /// as 0. ImportTemplates parses the whole file before replacing any non-factory template, so a
    /// bad file leaves the list unchanged.
    /// </summary>
    public class TileLayerService : ITileLayerService
    {
        private readonly Func<string> currentMode;
        private readonly Func<PerseusProject> currentProject;
        private readonly Dictionary<Guid, Guid> holderDefaults = new Dictionary<Guid, Guid>();
        private TileSetTemplate activeTemplate;

        /// <summary>currentMode gives the connected microscope's mode, which new templates are for; currentProject the open project.</summary>
        public TileLayerService(Func<string> currentMode, Func<PerseusProject> currentProject)
        {
            this.currentMode = currentMode;
            this.currentProject = currentProject;
        }

        public event EventHandler<Rendario.EventArgs<TileSetTemplate>> ActiveTemplateChanged;

        public event EventHandler TemplatesChanged;

        public event EventHandler<Rendario.EventArgs<TileSetTemplate>> TemplateAdded;

        public event EventHandler<Rendario.EventArgs<TileSetTemplate>> TemplateRemoved;

        public IList<TileSetTemplate> Templates { get; } = new List<TileSetTemplate>();

        public TileSetTemplate ActiveTemplate
        {
            get => activeTemplate;
            set
            {
                if (activeTemplate != value)
                {
                    activeTemplate = value;
                    ActiveTemplateChanged?.Invoke(this, new Rendario.EventArgs<TileSetTemplate>(value));
                }
            }
        }

        public void AddTemplate(TileSetTemplate template)
        {
            Templates.Add(template);
            TemplateAdded?.Invoke(this, new Rendario.EventArgs<TileSetTemplate>(template));
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveTemplate(TileSetTemplate template)
        {
            if (!Templates.Remove(template))
            {
                return;
            }
            if (ActiveTemplate == template)
            {
                ActiveTemplate = null;
            }
            TemplateRemoved?.Invoke(this, new Rendario.EventArgs<TileSetTemplate>(template));
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer tileLayer)
        {
            return Templates.Where(template => template.TileLayer.PluginGuid == tileLayer.PluginGuid).ToList();
        }

        public TileSetTemplate CreateTemplateFromTileLayer(TileLayer tileLayer)
        {
            return new TileSetTemplate((TileLayer)tileLayer.Copy(), currentMode());
        }

        public void CopyTileLayerToTemplate(TileLayer tileLayer, TileSetTemplate template)
        {
            int index = Templates.IndexOf(template);
            if (index < 0)
            {
                return;
            }
            TileSetTemplate copy = new TileSetTemplate((TileLayer)tileLayer.Copy(), template.Mode)
            {
                Guid = template.Guid,
                DisplayName = template.DisplayName,
                IsDefault = template.IsDefault,
                IsFactory = template.IsFactory,
            };
            Templates[index] = copy;
            if (ActiveTemplate == template)
            {
                ActiveTemplate = copy;
            }
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public Guid GetDefaultTemplateIdForHolder(Guid holderGuid)
        {
            return holderDefaults.TryGetValue(holderGuid, out Guid templateGuid) ? templateGuid : Guid.Empty;
        }

        public void SetDefaultTemplateForHolder(Guid holderGuid, Guid templateGuid)
        {
            holderDefaults[holderGuid] = templateGuid;
        }

        public TileLayer CopyGrid(TileLayer tileLayer, ILayerGroup targetGroup, string name)
        {
            TileLayer copy = (TileLayer)tileLayer.Copy();
            copy.DisplayName = name;
            string projectFolder = currentProject().FileSystemLocation;
            Directory.CreateDirectory(copy.GetTilesLocation(projectFolder));
            foreach (TileData tile in tileLayer.Tiles)
            {
                foreach (var image in tile.ImageFilenames)
                {
                    string file = tileLayer.GetFullTileName(projectFolder, image.Value);
                    if (File.Exists(file))
                    {
                        File.Copy(file, copy.GetFullTileName(projectFolder, image.Value), true);
                    }
                }
            }
            if (copy.HasAcquiredTiles)
            {
                ImagePyramidManager.PerseusImagePyramidManager.WriteTileLayerPyramids(copy, projectFolder);
            }
            targetGroup.Layers.Add(copy);
            return copy;
        }

        public void ExportGrid(TileLayer tileLayer, string filename)
        {
            GridToXml(tileLayer).Save(filename);
        }

        public TileLayer ImportGrid(ILayerGroup targetGroup, string filename)
        {
            TileLayer tileLayer = GridFromXml(XElement.Load(filename));
            PerseusProject project = currentProject();
            targetGroup = targetGroup ?? project.GetCurrentLayerGroup();
            tileLayer.DisplayName = project.GetUniqueLayerName(targetGroup, tileLayer.DisplayName);
            targetGroup.Layers.Add(tileLayer);
            return tileLayer;
        }

        public void ExportTemplates(string filename, bool overwrite)
        {
            if (!overwrite && File.Exists(filename))
            {
                throw new IOException($"'{filename}' exists already.");
            }
            new XElement("TileSetTemplates", Templates.Where(template => !template.IsFactory).Select(template => new XElement("Template",
                new XAttribute("Guid", template.Guid),
                new XAttribute("Name", template.DisplayName ?? string.Empty),
                new XAttribute("Mode", template.Mode ?? string.Empty),
                new XAttribute("IsDefault", template.IsDefault),
                GridToXml(template.TileLayer)))).Save(filename);
        }

        public void ImportTemplates(string filename)
        {
            List<TileSetTemplate> imported;
            try
            {
                imported = XElement.Load(filename).Elements("Template").Select(element => new TileSetTemplate(GridFromXml(element.Element("Grid")), (string)element.Attribute("Mode"))
                {
                    Guid = (Guid)element.Attribute("Guid"),
                    DisplayName = (string)element.Attribute("Name"),
                    IsDefault = (bool)element.Attribute("IsDefault"),
                }).ToList();
            }
            catch (Exception exception)
            {
                throw new TemplateFileLoadFailedException($"'{Path.GetFileName(filename)}' is not a tile set template file.", exception);
            }
            foreach (TileSetTemplate template in Templates.Where(template => !template.IsFactory).ToList())
            {
                RemoveTemplate(template);
            }
            foreach (TileSetTemplate template in imported)
            {
                AddTemplate(template);
            }
        }

        private static XElement GridToXml(TileLayer tileLayer)
        {
            return new XElement("Grid",
                new XAttribute("Name", tileLayer.DisplayName ?? string.Empty),
                new XAttribute("PluginGuid", tileLayer.PluginGuid),
                new XAttribute("Columns", tileLayer.Columns),
                new XAttribute("Rows", tileLayer.Rows),
                new XAttribute("TileHfw", tileLayer.TileHfw.RawValue),
                new XAttribute("ScanWidth", tileLayer.ScanResolution.Width),
                new XAttribute("ScanHeight", tileLayer.ScanResolution.Height),
                new XAttribute("OverlapHorizontal", tileLayer.OverlapHorizontal.RawValue),
                new XAttribute("OverlapVertical", tileLayer.OverlapVertical.RawValue),
                new XAttribute("X", tileLayer.Origin.X?.Value ?? 0),
                new XAttribute("Y", tileLayer.Origin.Y?.Value ?? 0),
                new XAttribute("Rotation", tileLayer.LayerRotation.Radians),
                new XAttribute("Planes", tileLayer.Planes),
                new XAttribute("FirstPlaneDistance", tileLayer.FirstPlaneDistance?.RawValue ?? 0),
                new XAttribute("PlaneSpacing", tileLayer.PlaneSpacing?.RawValue ?? 0),
                new XAttribute("TimeFrames", tileLayer.TimeFrames),
                tileLayer.ChannelDefinitions.Select(channel => new XElement("Channel",
                    new XAttribute("Name", channel.DisplayName ?? string.Empty),
                    new XAttribute("IsAdditive", channel.IsAdditive))));
        }

        private static TileLayer GridFromXml(XElement element)
        {
            var tileLayer = new TileLayer((uint)element.Attribute("Columns"), (uint)element.Attribute("Rows"))
            {
                DisplayName = (string)element.Attribute("Name"),
                PluginGuid = (Guid?)element.Attribute("PluginGuid") ?? Guid.Empty,
                TileHfw = new Length((double)element.Attribute("TileHfw")),
                ScanResolution = new System.Drawing.Size((int)element.Attribute("ScanWidth"), (int)element.Attribute("ScanHeight")),
                OverlapHorizontal = new Percentage((double)element.Attribute("OverlapHorizontal")),
                OverlapVertical = new Percentage((double)element.Attribute("OverlapVertical")),
                Origin = new SAL.Position(new Rendario.Common.Quantities.Length((double?)element.Attribute("X") ?? 0),
                    new Rendario.Common.Quantities.Length((double?)element.Attribute("Y") ?? 0), null, new Rendario.Common.Quantities.Angle((double?)element.Attribute("Rotation") ?? 0), null),
                LayerRotation = new Angle((double?)element.Attribute("Rotation") ?? 0),
                Planes = (int?)element.Attribute("Planes") ?? 1,
                FirstPlaneDistance = new Length((double?)element.Attribute("FirstPlaneDistance") ?? 0),
                PlaneSpacing = new Length((double?)element.Attribute("PlaneSpacing") ?? 0),
                TimeFrames = (int?)element.Attribute("TimeFrames") ?? 1,
            };
            foreach (XElement channel in element.Elements("Channel"))
            {
                tileLayer.ChannelDefinitions.Add(new ChannelDefinition { DisplayName = (string)channel.Attribute("Name"), IsAdditive = (bool)channel.Attribute("IsAdditive") });
            }
            return tileLayer;
        }
    }
}
