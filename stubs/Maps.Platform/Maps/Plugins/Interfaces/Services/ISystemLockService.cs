// Stand-in for the plug-in framework's system lock, held while the microscope must not be driven by hand.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ISystemLockService
    {
        bool IsLocked { get; }

        event EventHandler IsLockedChanged;

        /// <summary>Takes a hold; the system stays locked until every hold is disposed.</summary>
        IDisposable Lock();
    }
}
