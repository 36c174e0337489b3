// Stand-in for the plug-in framework's global focal reference plane: whether a plane through three stage points
// with their focus is set, until cleared.
using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class FocalReferencePlaneService : IFocalReferencePlaneService
    {
        public bool IsReferencePlaneSet { get; private set; }

        public event EventHandler IsReferencePlaneSetChanged;

        public void SetReferencePlane(Tuple<Position, Length> first, Tuple<Position, Length> second, Tuple<Position, Length> third)
        {
            SetIsReferencePlaneSet(true);
        }

        public void ClearReferencePlane()
        {
            SetIsReferencePlaneSet(false);
        }

        private void SetIsReferencePlaneSet(bool value)
        {
            bool changed = IsReferencePlaneSet != value;
            IsReferencePlaneSet = value;
            if (changed)
            {
                IsReferencePlaneSetChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
