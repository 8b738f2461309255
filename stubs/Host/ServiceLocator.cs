// Stand-in for the host application (Maps / Perseus): the service locator the host hands to its plug-ins.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public class ServiceLocator : IServiceLocator
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>Registers the service under the type T (the interface the plug-in asks for).</summary>
        public void Register<T>(T service) where T : class
        {
            lock (services)
            {
                services[typeof(T)] = service;
            }
        }

        /// <summary>The service registered under T, else one registered under another type that is a T, else null.</summary>
        public T GetService<T>() where T : class
        {
            lock (services)
            {
                if (services.TryGetValue(typeof(T), out var service))
                {
                    return service as T;
                }

                foreach (var registered in services.Values)
                {
                    if (registered is T match)
                    {
                        return match;
                    }
                }

                return null;
            }
        }
    }
}
