// Stand-in for the plug-in framework's event arguments carrying an on/off status.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class StatusArgs : EventArgs
    {
        public StatusArgs(bool status)
        {
            Status = status;
        }

        public bool Status { get; }
    }
}
