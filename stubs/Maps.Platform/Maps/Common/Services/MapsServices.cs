// Stand-in for the plug-in framework's static service locator: one process-wide container.
using System.Collections.Generic;
using Maps.Common.Services.ServiceContainer;

namespace Maps.Common.Services
{
    public static class MapsServices
    {
        public static IServiceContainer Current { get; set; } = new ServiceContainer.ServiceContainer();

        public static T GetService<T>() where T : class
        {
            return Current.GetService<T>();
        }

        public static IEnumerable<T> GetServices<T>() where T : class
        {
            return Current.GetServices<T>();
        }
    }
}
