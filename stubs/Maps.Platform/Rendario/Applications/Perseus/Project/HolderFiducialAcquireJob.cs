// Stand-in for the application core's fiducial acquisition job of a holder: makes each requested fiducial the active
// one in turn, drives the simulated microscope to where it is expected (the place the user gave, its last location,
// or, on a holder not initialized yet, its place in the holder definition), takes a blank frame there (the fiducial's
// target image while the holder has none) and looks for the mark; a mark not found is left to the user to adjust.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Common.Quantities;
using Rendario.Types;
using Angle = Rendario.Common.Quantities.Angle;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
    public class HolderFiducialAcquireJob : JobBase, IAcquisitionJob
    {
        private const int FrameSize = 512;

        public HolderFiducialAcquireJob(HolderLayer holder, List<FiducialRequest> fiducialRequests, bool noStageMove, bool noParameterSet, string parameterSetName)
            : base("Holder fiducial acquisition", holder)
        {
            Holder = holder;
            FiducialRequests = fiducialRequests.ToList();
            NoStageMove = noStageMove;
            NoParameterSet = noParameterSet;
            ParameterSetName = parameterSetName;
        }

        public HolderLayer Holder { get; }

        public IList<FiducialRequest> FiducialRequests { get; }

        public bool NoStageMove { get; }

        public bool NoParameterSet { get; }

        public string ParameterSetName { get; }

        /// <summary>Asks the user what to do about a fiducial that was not found.</summary>
        public Func<FiducialInfo, string, AdjustResponse> PromptForUser { get; set; }

        /// <summary>Asks the user to adjust a fiducial's position by hand.</summary>
        public Func<FiducialInfo, string, AdjustResponse> PromptForAdjust { get; set; }

        public Action<FiducialRequest> AcitveFiducialRequestChanged { get; set; }

        public override void Run(JobContext context)
        {
            var microscope = MapsServices.GetService<IMicroscopeManager>();
            string projectFolder = MapsServices.GetService<IProjectService>().CurrentProject.FileSystemLocation;
            for (int i = 0; i < FiducialRequests.Count; i++)
            {
                context.StopToken.ThrowIfCancellationRequested();
                FiducialRequest request = FiducialRequests[i];
                context.Report((double)i / FiducialRequests.Count, "Acquiring fiducial " + request.Fiducial.Name);
                AcitveFiducialRequestChanged?.Invoke(request);
                AdjustResponse response;
                do
                {
                    Acquire(request, microscope, projectFolder);
                    response = request.Fiducial.Located ? AdjustResponse.Continue
                        : PromptForAdjust?.Invoke(request.Fiducial, "Fiducial " + request.Fiducial.Name + " was not found. Mark it in its image, acquire it again or skip it.") ?? AdjustResponse.SkipFiducial;
                }
                while (response == AdjustResponse.ReAcquire);
                if (response == AdjustResponse.Abort)
                {
                    return;
                }
            }
        }

        private void Acquire(FiducialRequest request, IMicroscopeManager microscope, string projectFolder)
        {
            FiducialInfo fiducial = request.Fiducial;
            var rotation = new Angle(microscope.CurrentStagePosition.R.GetValueOrDefault().Radians);
            Position? location = request.Location ?? fiducial.UserLocation;
            PointLength expected = location.HasValue ? new PointLength(location.Value.X.Value, location.Value.Y.Value, LinearUnit.Meters)
                : fiducial.Initialized ? fiducial.GetExpectedStageLocation(rotation)
                : Holder.HolderToStageCurrent(fiducial.Definition.FiducialDefinitions.First(definition => definition.Name == fiducial.Name).Location, rotation);
            var stage = new Position(new Rendario.Common.Quantities.Length(expected.X.Meters), new Rendario.Common.Quantities.Length(expected.Y.Meters), null, rotation, null);
            microscope.MoveTo(this, stage.ToBaseType());
            if (fiducial.Initialized)
            {
                fiducial.UserLocation = stage;
            }
            else
            {
                string fileName = fiducial.GetFiducialTargetFilename();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(projectFolder, fileName)));
                using (var frame = new Bitmap(FrameSize, FrameSize))
                {
                    frame.Save(Path.Combine(projectFolder, fileName), System.Drawing.Imaging.ImageFormat.Tiff);
                }
                var reference = fiducial.GetReferenceImage();
                var image = new ImageLayer(projectFolder, fileName)
                {
                    HorizontalFieldWidth = reference == null ? null : new Rendario.Types.Length(reference.PixelSizeWidth.Meters * FrameSize),
                    StagePosition = stage
                };
                fiducial.SetTarget(stage, null, rotation, image);
            }
            fiducial.SetTargetLocationOffset(HolderUtils.FindFiducialLocation(fiducial));
        }
    }
}
