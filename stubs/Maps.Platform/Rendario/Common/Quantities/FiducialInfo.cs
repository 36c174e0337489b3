// Stand-in for the application core's fiducial mark of a holder: its target image and where the mark was found in it (0..1 from the left and the top), the location the user gave, and the stage locations worked out from them.
using System;
using System.IO;
using System.Windows;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Common.Quantities
{
    public class FiducialInfo
    {
        private static readonly Point ImageCentre = new Point(0.5, 0.5);

        private readonly string holderDataDirectory;
        private Position? targetPosition;
        private Angle targetAngle;
        private Point? targetOffset;
        private Point? initialLocationOffset;
        private ImageLayer initialImage;
        private PluginFiducialDefinition pluginDefinition;

        /// <summary>A fiducial of the holder definition; its files go below holderDataDirectory, relative to the project folder.</summary>
        public FiducialInfo(string name, HolderDefinition definition, string holderDataDirectory)
        {
            Name = name;
            Definition = definition;
            this.holderDataDirectory = holderDataDirectory;
        }

        public event EventHandler<FiducialChangedEventArgs> FiducialChanged;

        public Guid FiducialGuid { get; } = Guid.NewGuid();

        public string Name { get; }

        public HolderDefinition Definition { get; }

        /// <summary>The reference and guidance images that the microscope plug-in gives for this fiducial.</summary>
        public PluginFiducialDefinition PluginDefinition
        {
            get { return pluginDefinition; }
            set
            {
                pluginDefinition = value;
                OnFiducialChanged(nameof(PluginDefinition));
            }
        }

        public bool IsSelected { get; set; }

        /// <summary>True once a target image was taken.</summary>
        public bool Initialized => TargetImage != null;

        /// <summary>True once the mark was found in the target image.</summary>
        public bool Located => targetOffset.HasValue;

        public bool IsLocationExpected { get; set; }

        /// <summary>Where the user says the fiducial is on the stage now.</summary>
        public Position? UserLocation { get; set; }

        public ImageLayer TargetImage { get; private set; }

        /// <summary>The image the target was cut from.</summary>
        public ImageLayer FiducialImageLayer { get; private set; }

        public ImageLayer InitialImage
        {
            get { return initialImage; }
            set
            {
                initialImage = value;
                OnFiducialChanged(nameof(InitialImage));
            }
        }

        public Point? TargetOffset => targetOffset;

        public Point? InitialLocationOffset
        {
            get { return initialLocationOffset; }
            set
            {
                initialLocationOffset = value;
                OnFiducialChanged(nameof(InitialLocationOffset));
            }
        }

        /// <summary>The offset saved by the last SaveLocation.</summary>
        public Point? LastLocationOffset { get; private set; }

        public string DataDirectoryName => "Fiducial " + string.Join("_", Name.Split(Path.GetInvalidFileNameChars()));

        public string DataTargetDirectoryName => "Target";

        /// <summary>The file of the target image, relative to the project folder.</summary>
        public string GetFiducialTargetFilename()
        {
            return Path.Combine(holderDataDirectory, DataDirectoryName, DataTargetDirectoryName, "Target.tif");
        }

        /// <summary>Sets the target image taken at stagePosition with stage angle angle; all null removes the target.</summary>
        public void SetTarget(Position? stagePosition, Point? offset, Angle angle, ImageLayer image)
        {
            targetPosition = stagePosition;
            targetAngle = angle;
            TargetImage = image;
            FiducialImageLayer = image;
            targetOffset = offset;
            OnFiducialChanged(nameof(TargetImage));
            OnFiducialChanged(nameof(TargetOffset));
        }

        public void SetTargetLocationOffset(Point? offset)
        {
            targetOffset = offset;
            OnFiducialChanged(nameof(TargetOffset));
        }

        /// <summary>Keeps where the mark was found as its last location.</summary>
        public void SaveLocation()
        {
            LastLocationOffset = targetOffset;
            OnFiducialChanged(nameof(LastLocationOffset));
        }

        public PluginFiducialDefinition.ReferenceImage GetReferenceImage() => pluginDefinition?.Reference;

        public string GetGuidanceImagePath() => pluginDefinition?.GuidanceImagePath;

        /// <summary>Where the mark is in the guidance image, in pixels.</summary>
        public Point GetGuidanceImageLocationOffset() => pluginDefinition?.GuidanceImageLocationOffset ?? new Point();

        /// <summary>How the mark appears turned in a view at viewAngle.</summary>
        public Angle GetFiducialAngle(Angle viewAngle)
        {
            return viewAngle - (targetAngle ?? new Angle(0));
        }

        /// <summary>Where the mark was at initialization, seen at stage rotation theta.</summary>
        public PointLength GetProjectStageLocation(Angle theta)
        {
            return StageLocation(targetPosition, LastLocationOffset ?? initialLocationOffset ?? ImageCentre, theta);
        }

        /// <summary>Where the mark is expected now, seen at stage rotation theta.</summary>
        public PointLength GetExpectedStageLocation(Angle theta)
        {
            return UserLocation.HasValue ? StageLocation(UserLocation, ImageCentre, theta) : GetProjectStageLocation(theta);
        }

        /// <summary>Where the mark was found now, seen at stage rotation theta.</summary>
        public PointLength GetFoundStageLocation(Angle theta)
        {
            return StageLocation(UserLocation ?? targetPosition, targetOffset ?? ImageCentre, theta);
        }

        /// <summary>The point at offset in the target image around position, turned about the stage centre from the angle of position to theta.</summary>
        private PointLength StageLocation(Position? position, Point offset, Angle theta)
        {
            double fieldWidth = TargetImage?.HorizontalFieldWidth?.RawValue ?? 0;
            double x = (position?.X?.Value ?? 0) + (offset.X - 0.5) * fieldWidth;
            double y = (position?.Y?.Value ?? 0) + (0.5 - offset.Y) * fieldWidth;
            double turn = theta.Value - (position?.R?.Value ?? targetAngle?.Value ?? 0);
            double cos = Math.Cos(turn);
            double sin = Math.Sin(turn);
            return new PointLength(x * cos - y * sin, x * sin + y * cos, LinearUnit.Meters);
        }

        private void OnFiducialChanged(string propertyName)
        {
            FiducialChanged?.Invoke(this, new FiducialChangedEventArgs(propertyName));
        }

        /// <summary>The images a microscope plug-in gives to find the fiducial.</summary>
        public class PluginFiducialDefinition
        {
            public PluginFiducialDefinition(ReferenceImage reference, string guidanceImagePath, Point guidanceImageLocationOffset)
            {
                Reference = reference;
                GuidanceImagePath = guidanceImagePath;
                GuidanceImageLocationOffset = guidanceImageLocationOffset;
            }

            public ReferenceImage Reference { get; }

            public string GuidanceImagePath { get; }

            public Point GuidanceImageLocationOffset { get; }

            public class ReferenceImage
            {
                public ReferenceImage(string filePath, Rendario.Applications.Perseus.Base.Types.Length pixelSizeWidth)
                {
                    FilePath = filePath;
                    PixelSizeWidth = pixelSizeWidth;
                }

                public string FilePath { get; }

                public Rendario.Applications.Perseus.Base.Types.Length PixelSizeWidth { get; }
            }
        }
    }
}
