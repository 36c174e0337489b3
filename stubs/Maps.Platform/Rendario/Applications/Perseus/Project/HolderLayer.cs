// Stand-in for the application core's holder of a project: its definition, outline, fiducials and its
// initialization, calibration and local offset states, with their events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Common.Quantities;
using Rendario.Types;
using Angle = Rendario.Common.Quantities.Angle;

namespace Rendario.Applications.Perseus.Project
{
    public class HolderLayer : LayerGroup
    {
        private readonly List<FiducialInfo> fiducials = new List<FiducialInfo>();
        private bool calibrated;
        private Matrix? localOffset;

        public HolderLayer()
        {
            HolderOutline = new HolderOutlineLayer(this);
            Layers.Add(HolderOutline);
            Layers.Add(new HolderFiducialLayer(this));
        }

        /// <summary>Places the holder of a definition on the stage, with a fiducial for each of the definition's marks.</summary>
        public HolderLayer(HolderDefinition definition)
            : this()
        {
            HolderDefinition = definition;
            DisplayName = definition.Name;
            HolderOutline.Size = definition.Size;
            foreach (FiducialDefinition fiducial in definition.FiducialDefinitions)
            {
                AddFiducial(new FiducialInfo(fiducial.Name, definition, HolderDataDirectory) { PluginDefinition = fiducial.PluginDefinition });
            }
        }

        public event EventHandler CalibratedChanged;

        public event EventHandler LocalOffsetChanged;

        /// <summary>Raised when a property of one of the fiducials changes.</summary>
        public event EventHandler FiducialChanged;

        public HolderDefinition HolderDefinition { get; set; }

        public HolderOutlineLayer HolderOutline { get; }

        /// <summary>The holder's folder for its calibration and fiducial data, relative to the project folder.</summary>
        public string HolderDataDirectory => "Holder";

        public IReadOnlyList<FiducialInfo> Fiducials => fiducials;

        public bool HasFiducials => fiducials.Count > 0;

        public List<FiducialInfo> LocatedFiducials => fiducials.Where(fiducial => fiducial.Located).ToList();

        public int LocatedFiducialsNumber => LocatedFiducials.Count;

        public bool AllFiducialsLocated => fiducials.All(fiducial => fiducial.Located);

        public bool Initialized { get; private set; }

        public bool Aligned { get; set; }

        public bool Calibrated
        {
            get => calibrated;
            private set
            {
                if (calibrated != value)
                {
                    calibrated = value;
                    CalibratedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>Set when acquisition parameters were changed and not saved yet.</summary>
        public bool CalibrationSaveRequired { get; set; }

        public bool LocalOffsetAvailable => localOffset.HasValue;

        /// <summary>The microscope plug-in that acquires the holder's fiducials.</summary>
        public Guid? ActivePluginGuid { get; private set; }

        /// <summary>Adds a fiducial of the holder (done by the core when it loads the holder).</summary>
        public void AddFiducial(FiducialInfo fiducial)
        {
            fiducials.Add(fiducial);
            fiducial.FiducialChanged += Fiducial_FiducialChanged;
        }

        /// <summary>Follows the fiducials again once the holder was read from a project file, which keeps no subscriptions.</summary>
        public void OnLoaded()
        {
            foreach (FiducialInfo fiducial in fiducials)
            {
                fiducial.FiducialChanged -= Fiducial_FiducialChanged;
                fiducial.FiducialChanged += Fiducial_FiducialChanged;
            }
        }

        public void Initialize()
        {
            Initialized = true;
        }

        /// <summary>Forgets the locations found in the last run that were not saved.</summary>
        public void CleanUp()
        {
            foreach (FiducialInfo fiducial in fiducials)
            {
                fiducial.UserLocation = null;
                fiducial.IsLocationExpected = false;
            }
        }

        public void SetActivePlugin(Guid? pluginGuid)
        {
            ActivePluginGuid = pluginGuid;
        }

        /// <summary>Alignment to the holder needs two fiducials at least.</summary>
        public bool GetAlignmentSupported(out string reason)
        {
            reason = fiducials.Count >= 2 ? null : "The holder has fewer than two fiducials.";
            return reason == null;
        }

        public void SaveLocalCalibration()
        {
            CalibrationSaveRequired = false;
            Calibrated = true;
        }

        /// <summary>Drops calibration changes that were not saved.</summary>
        public void LoadLocalCalibration()
        {
            CalibrationSaveRequired = false;
        }

        public void DeleteLocalCalibration()
        {
            Calibrated = false;
        }

        /// <summary>Keeps the outline's current transform as the holder's local offset.</summary>
        public void SaveLocalOffset()
        {
            localOffset = HolderOutline.TransformHistory.Aggregate();
            LocalOffsetChanged?.Invoke(this, EventArgs.Empty);
        }

        public void DeleteLocalOffset()
        {
            localOffset = null;
            LocalOffsetChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>A point on the holder, in holder coordinates, on the stage turned by <paramref name="stageRotation"/>.</summary>
        public PointLength HolderToStageCurrent(PointLength holderPoint, Angle stageRotation)
        {
            double angle = stageRotation?.Value ?? 0;
            double x = holderPoint.X.Meters * Math.Cos(angle) - holderPoint.Y.Meters * Math.Sin(angle) + (HolderOutline.StagePosition.X?.Value ?? 0);
            double y = holderPoint.X.Meters * Math.Sin(angle) + holderPoint.Y.Meters * Math.Cos(angle) + (HolderOutline.StagePosition.Y?.Value ?? 0);
            Point stage = (localOffset ?? Matrix.Identity).Transform(new Point(x, y));
            return new PointLength(stage.X, stage.Y, LinearUnit.Meters);
        }

        private void Fiducial_FiducialChanged(object sender, FiducialChangedEventArgs e)
        {
            FiducialChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
