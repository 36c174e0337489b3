// Stand-in for the application core's holder definition: the description of a sample holder (name, maker, outline
// graphics, sample areas, fiducials) and the microscope plug-ins it can be used with.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Imaging.DisplayClient;

namespace Rendario.Applications.Perseus.HolderManager
{
    public class HolderDefinition : IHolderInfo
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public string Manufacturer { get; set; }

        public string MfrPartNumber { get; set; }

        public string VersionNumber { get; set; }

        /// <summary>The microscope plug-ins the holder fits; empty means every plug-in.</summary>
        public IList<Guid> SupportedPlugins { get; } = new List<Guid>();

        /// <summary>The outline as simple vector objects (poly-lines, curves, ellipses), or null.</summary>
        public IList<object> VectorGraphics { get; set; }

        /// <summary>The outline as vector paths, or null.</summary>
        public IList<object> VectorGraphicsEnhanced { get; set; }

        public IList<SampleAreaDefinition> SampleAreaDefinitons { get; } = new List<SampleAreaDefinition>();

        public IList<FiducialDefinition> FiducialDefinitions { get; } = new List<FiducialDefinition>();

        public RectangleLength Bounds { get; set; }

        /// <summary>The definition of "no holder".</summary>
        /// <summary>The size of the holder's bounds.</summary>
        public Rendario.Types.SizeLength Size => new Rendario.Types.SizeLength(GetBounds().Width, GetBounds().Height);

        public bool IsEmpty => Guid == Guid.Empty;

        public static HolderDefinition GetEmptyHolderDefinition()
        {
            return new HolderDefinition { Guid = Guid.Empty, Name = "No holder" };
        }

        public RectangleLength GetBounds()
        {
            return Bounds;
        }

        public bool IsPluginSupported(Guid pluginGuid)
        {
            return SupportedPlugins.Count == 0 || SupportedPlugins.Contains(pluginGuid);
        }
    }
}
