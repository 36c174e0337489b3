// Stand-in for the plug-in framework's service container: a type-keyed registry of services.
using System.Collections.Generic;

namespace Maps.Common.Services.ServiceContainer
{
    public interface IServiceContainer
    {
        T GetService<T>() where T : class;

        IEnumerable<T> GetServices<T>() where T : class;

        void RegisterService<T>(T service) where T : class;
    }
}
