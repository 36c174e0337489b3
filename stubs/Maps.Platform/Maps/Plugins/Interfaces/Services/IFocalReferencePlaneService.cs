// Stand-in for the plug-in framework's global focal reference plane, set from three stage positions with
// their focus.
using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IFocalReferencePlaneService
    {
        bool IsReferencePlaneSet { get; }

        event EventHandler IsReferencePlaneSetChanged;

        void SetReferencePlane(Tuple<Position, Length> first, Tuple<Position, Length> second, Tuple<Position, Length> third);

        void ClearReferencePlane();
    }
}
