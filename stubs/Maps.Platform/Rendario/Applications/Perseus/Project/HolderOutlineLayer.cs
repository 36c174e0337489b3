// Stand-in for the application core's layer that draws a holder's outline on the stage and where its fiducials are.
using System.Collections.Generic;
using System.Linq;
using Rendario.Common.Quantities;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using Angle = Rendario.Common.Quantities.Angle;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.Project
{
    public class HolderOutlineLayer : VisibleLayerBase
    {
        public HolderOutlineLayer(HolderLayer holder)
        {
            Holder = holder;
        }

        public HolderLayer Holder { get; }

        /// <summary>The holder's size on the stage.</summary>
        public SizeLength Size { get; set; }

        public override Length TotalHfw => Size?.Width ?? Length.Zero;

        public override Length TotalVfw => Size?.Height ?? Length.Zero;

        public override bool CanMove => false;

        /// <summary>Where the located fiducials are, in project coordinates.</summary>
        public IEnumerable<PointLength> FiducialLocations()
        {
            Angle rotation = StagePosition.R ?? new Angle(0);
            return Holder.LocatedFiducials.Select(fiducial => fiducial.GetProjectStageLocation(rotation));
        }

        /// <summary>Where the fiducials not located yet are expected on the stage at stage rotation <paramref name="r"/>.</summary>
        public IEnumerable<PointLength> FiducialTargets(Angle r)
        {
            return Holder.Fiducials.Where(fiducial => !fiducial.Located).Select(fiducial => fiducial.GetExpectedStageLocation(r));
        }

        /// <summary>Where the selected fiducial is expected on the stage; null when none is selected.</summary>
        public PointLength GetSelectedExpectedFiducialPosition(Angle r)
        {
            FiducialInfo selected = Holder.Fiducials.FirstOrDefault(fiducial => fiducial.IsSelected);
            return selected?.GetExpectedStageLocation(r);
        }

        public override IDragLayer Copy()
        {
            var copy = new HolderOutlineLayer(Holder) { Size = Size };
            CopyTo(copy);
            return copy;
        }
    }
}
