/*
 * Holds the command-line arguments for a restart; calling it with no arguments gives an empty
 * array through params.
 */
using System;

namespace Maps.UI.ViewModels
{
    public class RestartEventArgs : EventArgs
    {
        public string[] CommandLineArgs { get; private set; }
        public RestartEventArgs(params string[] cmdLineArgs)
        {
            CommandLineArgs = cmdLineArgs;
        }
    }
}
