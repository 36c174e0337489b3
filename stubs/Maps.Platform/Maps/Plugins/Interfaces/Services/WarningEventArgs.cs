// Stand-in for the plug-in framework's warning that may ask the user whether to continue; the handler sets
// CanContinue to false to stop.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string warning, bool askToContinue)
        {
            Warning = warning;
            AskToContinue = askToContinue;
        }

        public string Warning { get; }

        public bool AskToContinue { get; }

        public bool CanContinue { get; set; } = true;
    }
}
