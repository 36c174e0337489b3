// Stand-in for the application core's configuration service: gives the settings objects by settings interface, all
// kept in one settings file, and the application version. The settings with colour members (IProjectSettings,
// IViewerSettings) are made on first request, each by its own factory, so nothing else depends on the WPF types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ConfigurationService : IConfigurationService
    {
        private readonly Dictionary<Type, Func<object>> factories;
        private readonly List<object> settingsObjects = new List<object>();

        /// <param name="settingsFilePath">The settings file, e.g. under the user's local application data.</param>
        /// <param name="version">The application version.</param>
        public ConfigurationService(string settingsFilePath, Version version)
        {
            Version = version;
            Settings = new ApplicationSettings(settingsFilePath);
            settingsObjects.Add(Settings);
            factories = new Dictionary<Type, Func<object>>
            {
                { typeof(IProjectSettings), () => new ProjectSettings(Settings) },
                { typeof(IViewerSettings), () => new ViewerSettings(Settings) }
            };
        }

        public Version Version { get; }

        /// <summary>The settings file's values and project history.</summary>
        public ApplicationSettings Settings { get; }

        public T GetSettings<T>() where T : class
        {
            lock (settingsObjects)
            {
                var settings = settingsObjects.OfType<T>().FirstOrDefault();
                if (settings == null && factories.TryGetValue(typeof(T), out Func<object> factory))
                {
                    settings = (T)factory();
                    settingsObjects.Add(settings);
                }
                return settings;
            }
        }

        /// <summary>Adds a settings object that other parts of the core define (e.g. the histogram settings).</summary>
        public void AddSettings(object settings)
        {
            lock (settingsObjects)
            {
                settingsObjects.Add(settings);
            }
        }
    }
}
