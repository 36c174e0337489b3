// Stand-in for the plug-in framework's event arguments carrying the data an application state starts with.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class ApplicationDataEventArgs : EventArgs
    {
        public ApplicationDataEventArgs(IApplicationData data)
        {
            Data = data;
        }

        public IApplicationData Data { get; }
    }
}
