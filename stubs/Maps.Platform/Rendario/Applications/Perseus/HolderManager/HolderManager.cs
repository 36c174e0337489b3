// Stand-in for the application core's holder manager: keeps the holder definitions it is given, always including
// the empty "no holder" definition, and offers each plug-in the ones that fit it. The definitions are read from the
// stand-in's own data file (Holders.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.HolderManager
{
    public class HolderManager : IHolderManager, IHolderManagerService, IHolderDefinitonManager
    {
        private readonly List<HolderDefinition> holders = new List<HolderDefinition>();

        public HolderManager(IEnumerable<HolderDefinition> holderDefinitions)
        {
            holders.Add(HolderDefinition.GetEmptyHolderDefinition());
            holders.AddRange(holderDefinitions.Where(h => !h.IsEmpty));
        }

        public IHolderManager GetHolderManager()
        {
            return this;
        }

        public Dictionary<Guid, HolderDefinition> GetHoldersAvailableToPlugin(Guid pluginGuid)
        {
            return holders.Where(h => h.IsPluginSupported(pluginGuid)).ToDictionary(h => h.Guid);
        }

        public HolderDefinition GetHolderTypeByGuid(Guid guid)
        {
            return holders.FirstOrDefault(h => h.Guid == guid);
        }

        /// <summary>The holder definitions of a data file (lengths in millimetres); none when the file is missing.</summary>
        public static IEnumerable<HolderDefinition> ReadDefinitions(string file)
        {
            if (!System.IO.File.Exists(file))
            {
                yield break;
            }
            foreach (XElement element in XDocument.Load(file).Root.Elements("Holder"))
            {
                var holder = new HolderDefinition
                {
                    Guid = (Guid)element.Attribute("Guid"),
                    Name = (string)element.Attribute("Name"),
                    Manufacturer = (string)element.Attribute("Manufacturer"),
                    MfrPartNumber = (string)element.Attribute("MfrPartNumber"),
                    VersionNumber = (string)element.Attribute("VersionNumber"),
                    Bounds = new RectangleLength(Millimetres(element, "Left"), Millimetres(element, "Top"), Millimetres(element, "Width"), Millimetres(element, "Height"))
                };
                RectangleLength bounds = holder.Bounds;
                // The outline is the bounds' rectangle.
                holder.VectorGraphics = new List<object> { new PolyLine(new[] { bounds.Location, new PointLength(bounds.Right, bounds.Top),
                    new PointLength(bounds.Right, bounds.Bottom), new PointLength(bounds.Left, bounds.Bottom), bounds.Location }, true) };
                foreach (XElement area in element.Elements("SampleArea"))
                {
                    Length width = Millimetres(area, "Width");
                    Length height = Millimetres(area, "Height");
                    var shape = (ShapeTypeEnum)Enum.Parse(typeof(ShapeTypeEnum), (string)area.Attribute("Shape"));
                    holder.SampleAreaDefinitons.Add(new SampleAreaDefinition((string)area.Attribute("Name"), new PointLength(Millimetres(area, "X"), Millimetres(area, "Y")),
                        shape == ShapeTypeEnum.Rectangle ? SampleAreaDefinition.ShapeDefinition.Rectangle(width, height)
                            : shape == ShapeTypeEnum.Ellipse ? SampleAreaDefinition.ShapeDefinition.Ellipse(width, height)
                            : SampleAreaDefinition.ShapeDefinition.Circle(width / 2),
                        (SampleAreaDefinition.LabelPositioning)Enum.Parse(typeof(SampleAreaDefinition.LabelPositioning), (string)area.Attribute("Label"))));
                }
                // A holder with sample areas also gives its outline and each area, filled, as vector paths: the viewer draws
                // those with the areas' opacity.
                if (holder.SampleAreaDefinitons.Count > 0)
                {
                    holder.VectorGraphicsEnhanced = new List<object> { new VectorPath { VectorObjects = { (VectorObject)holder.VectorGraphics[0] } } };
                    foreach (SampleAreaDefinition area in holder.SampleAreaDefinitons)
                    {
                        holder.VectorGraphicsEnhanced.Add(new VectorPath { FillColor = System.Drawing.Color.SteelBlue, VectorObjects = { AreaOutline(area) } });
                    }
                }
                foreach (XElement fiducial in element.Elements("Fiducial"))
                {
                    var reference = new FiducialInfo.PluginFiducialDefinition.ReferenceImage((string)fiducial.Attribute("Reference"),
                        Rendario.Applications.Perseus.Base.Types.Length.FromMicrometers((double)fiducial.Attribute("PixelSize")));
                    holder.FiducialDefinitions.Add(new FiducialDefinition((string)fiducial.Attribute("Name"), new PointLength(Millimetres(fiducial, "X"), Millimetres(fiducial, "Y")))
                    {
                        PluginDefinition = new FiducialInfo.PluginFiducialDefinition(reference, (string)fiducial.Attribute("Guidance"), new Point())
                    });
                }
                yield return holder;
            }
        }

        /// <summary>A rectangular area as a closed poly-line, a round one as the ellipse in its box.</summary>
        private static VectorObject AreaOutline(SampleAreaDefinition area)
        {
            PointLength topLeft = area.Location;
            SizeLength size = area.Shape.ToSizeLength();
            if (area.ShapeType == ShapeTypeEnum.Rectangle)
            {
                return new PolyLine(new[] { topLeft, new PointLength(topLeft.X + size.Width, topLeft.Y), new PointLength(topLeft.X + size.Width, topLeft.Y - size.Height),
                    new PointLength(topLeft.X, topLeft.Y - size.Height), topLeft }, true);
            }
            PointLength centre = area.GetCenter();
            return new Project.Ellipse(new Base.Types.FovRectangle(centre.X.ToBaseType(), centre.Y.ToBaseType(), size.Width.ToBaseType(), size.Height.ToBaseType()));
        }

        private static Length Millimetres(XElement element, string attribute)
        {
            return new Length(double.Parse((string)element.Attribute(attribute), CultureInfo.InvariantCulture), LinearUnit.Millimeters);
        }
    }
}
