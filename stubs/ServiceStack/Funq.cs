// Stand-in for Funq, the IoC container of ServiceStack v3 (written from this repository's callers).
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Funq
{
    /// <summary>
    /// Holds one instance or one factory per service type. A factory runs once, on the first
    /// resolve; later resolves give the same instance.
    /// </summary>
    public class Container
    {
        private readonly ConcurrentDictionary<Type, Lazy<object>> _entries = new ConcurrentDictionary<Type, Lazy<object>>();

        // The instance overload comes first: callers find it by reflection as the first
        // Register<T> with one parameter.
        public void Register<TService>(TService instance)
        {
            _entries[typeof(TService)] = new Lazy<object>(() => instance);
        }

        public void Register<TService>(Func<Container, TService> factory)
        {
            _entries[typeof(TService)] = new Lazy<object>(() => factory(this));
        }

        /// <summary>Throws when nothing is registered for TService.</summary>
        public TService Resolve<TService>()
        {
            object instance = TryResolve(typeof(TService));
            if (instance == null)
                throw new InvalidOperationException(string.Format("Required dependency of type {0} could not be resolved.", typeof(TService).FullName));
            return (TService)instance;
        }

        /// <summary>Gives default(TService) when nothing is registered for it.</summary>
        public TService TryResolve<TService>()
        {
            object instance = TryResolve(typeof(TService));
            return instance == null ? default(TService) : (TService)instance;
        }

        internal object TryResolve(Type type)
        {
            Lazy<object> entry;
            return _entries.TryGetValue(type, out entry) ? entry.Value : null;
        }

        /// <summary>
        /// Sets each public settable property of the instance whose type is registered.
        /// </summary>
        internal void AutoWire(object instance)
        {
            foreach (PropertyInfo property in instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanWrite || property.GetSetMethod() == null || property.GetIndexParameters().Length > 0)
                    continue;
                object value = TryResolve(property.PropertyType);
                if (value != null)
                    property.SetValue(instance, value, null);
            }
        }
    }
}
