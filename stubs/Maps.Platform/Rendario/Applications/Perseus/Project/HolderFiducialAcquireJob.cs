// Stand-in for the application core's fiducial acquisition job of a holder: makes each requested fiducial the active one in turn and finishes.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Project
{
    public class HolderFiducialAcquireJob : JobBase, IAcquisitionJob
    {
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
            RunSteps(context, FiducialRequests.Count, i => "Acquiring fiducial " + (i + 1), i => AcitveFiducialRequestChanged?.Invoke(FiducialRequests[i]));
        }
    }
}
