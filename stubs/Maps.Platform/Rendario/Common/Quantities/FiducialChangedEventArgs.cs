// Stand-in for the application core's event arguments of a change of a fiducial: the name of the property that changed.
using System;

namespace Rendario.Common.Quantities
{
    public class FiducialChangedEventArgs : EventArgs
    {
        public FiducialChangedEventArgs(string propertyChangedName)
        {
            PropertyChangedName = propertyChangedName;
        }

        public string PropertyChangedName { get; }
    }
}
