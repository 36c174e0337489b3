// Stand-in for the plug-in framework's notice that resetting planes was switched on or off.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class ZStackResetPlaneChangedEventArgs : EventArgs
    {
        public ZStackResetPlaneChangedEventArgs(bool resetPlaneActivated)
        {
            ResetPlaneActivated = resetPlaneActivated;
        }

        public bool ResetPlaneActivated { get; }
    }
}
