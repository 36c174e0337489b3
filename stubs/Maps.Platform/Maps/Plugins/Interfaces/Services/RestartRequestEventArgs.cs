// Stand-in for the plug-in framework's request to restart the program with extra command-line arguments.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public class RestartRequestEventArgs : EventArgs
    {
        public RestartRequestEventArgs(IEnumerable<string> addArgs)
        {
            AddArgs = new List<string>(addArgs);
        }

        public List<string> AddArgs { get; }
    }
}
