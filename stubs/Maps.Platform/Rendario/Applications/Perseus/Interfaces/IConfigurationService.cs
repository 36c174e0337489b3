// Stand-in for the application core's configuration service: the settings by settings interface, and the version.
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IConfigurationService
    {
        /// <summary>The application version.</summary>
        Version Version { get; }

        /// <summary>The settings object implementing T, or null when there is none.</summary>
        T GetSettings<T>() where T : class;
    }
}
