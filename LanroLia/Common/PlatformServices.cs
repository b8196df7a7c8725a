/*
 * Keeps one lazily created instance per service type: Register stores a factory, and the first
 * GetService for that type runs it and keeps the result.
 */
using System.Collections.Concurrent;

namespace LanroLia.Common
{
    /// <summary>Registry of the platform services: one factory per service type, each instance created once.</summary>
    public sealed class PlatformServices
    {
        private readonly ConcurrentDictionary<Type, Lazy<object>> _services = new();

        internal void Register(Type serviceType, Func<object> factory)
        {
            // Registering a type again replaces its factory and drops any instance already
            // created.
            _services[serviceType] = new Lazy<object>(factory, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        internal IEnumerable<Type> ServiceTypes => _services.Keys;

        public T GetService<T>() where T : class
        {
            return GetService(typeof(T)) as T;
        }

        public object GetService(Type serviceType)
        {
            // Unregistered types give null; the generic overload also gives null when the instance
            // is not a T.
            return _services.TryGetValue(serviceType, out var service) ? service.Value : null;
        }
    }
}
