// Stand-in for the plug-in framework's service container (also its service factory): keeps every service registered under a type,
// returns the latest one for GetService and all of them for GetServices.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Common.Services.ServiceContainer
{
    public class ServiceContainer : IServiceContainer, Rendario.Applications.Perseus.Interfaces.IServiceLocator, Maps.Plugins.Interfaces.Services.IServiceFactory
    {
        private readonly Dictionary<Type, List<object>> services = new Dictionary<Type, List<object>>();

        public T GetService<T>() where T : class
        {
            lock (services)
            {
                return services.TryGetValue(typeof(T), out var list) ? (T)list.Last() : null;
            }
        }

        public IEnumerable<T> GetServices<T>() where T : class
        {
            lock (services)
            {
                return services.TryGetValue(typeof(T), out var list) ? list.Cast<T>().ToList() : new List<T>();
            }
        }

        public void RegisterService<T>(T service) where T : class
        {
            lock (services)
            {
                if (!services.TryGetValue(typeof(T), out var list))
                {
                    services[typeof(T)] = list = new List<object>();
                }
                list.Add(service);
            }
        }
    }
}
