// Stand-in for the outside service library Talnovia.ServiceModel, which no package registry serves:
// the process-wide service registry, and the service scope of a single object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Talnovia.ServiceModel
{
    /// <summary>
    /// The service registry. The static members register and look up the process-wide services: one
    /// default implementation per service type (<see cref="Implement{T}"/>) and any number of named
    /// implementations (<see cref="ForService{T}"/>). An instance, obtained with
    /// <see cref="ServiceExtensions.Context(object)"/>, is the service scope of one object.
    /// </summary>
    public sealed class Context
    {
        private static readonly object _lock = new object();
        // Default implementations, in registration order.
        private static readonly List<KeyValuePair<Type, object>> _implementations = new List<KeyValuePair<Type, object>>();
        // Named implementations per service type, in registration order.
        private static readonly Dictionary<Type, List<KeyValuePair<string, object>>> _named = new Dictionary<Type, List<KeyValuePair<string, object>>>();

        private readonly object _owner;

        internal Context(object owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Registers <paramref name="instance"/> as the default implementation of <typeparamref name="T"/>,
        /// replacing any earlier one.
        /// </summary>
        public static void Implement<T>(T instance) where T : class
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            lock (_lock)
            {
                var index = _implementations.FindIndex(a => a.Key == typeof(T));
                var entry = new KeyValuePair<Type, object>(typeof(T), instance);

                if (index >= 0)
                    _implementations[index] = entry;
                else
                    _implementations.Add(entry);
            }
        }

        /// <summary>
        /// Returns the builder that registers named implementations of <typeparamref name="T"/>.
        /// </summary>
        public static ServiceRegistration<T> ForService<T>() where T : class
        {
            return new ServiceRegistration<T>();
        }

        /// <summary>
        /// Returns the default implementation of <typeparamref name="T"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">No implementation is registered.</exception>
        public static T Require<T>() where T : class
        {
            lock (_lock)
            {
                foreach (var entry in _implementations)
                {
                    if (entry.Key == typeof(T))
                        return (T)entry.Value;
                }
            }

            throw new InvalidOperationException(string.Format("Service '{0}' is not registered.", typeof(T).FullName));
        }

        /// <summary>
        /// Returns the implementation of <typeparamref name="T"/> registered under <paramref name="name"/>.
        /// </summary>
        /// <exception cref="ArgumentException">No implementation has that name.</exception>
        public static T Require<T>(string name) where T : class
        {
            lock (_lock)
            {
                if (name != null && _named.TryGetValue(typeof(T), out var list))
                {
                    foreach (var entry in list)
                    {
                        if (entry.Key == name)
                            return (T)entry.Value;
                    }
                }
            }

            throw new ArgumentException(string.Format("No service '{0}' is registered under the name '{1}'.", typeof(T).FullName, name), nameof(name));
        }

        /// <summary>
        /// Answers a request from the object of this scope (itself, its RequireLocal or an
        /// <see cref="Extension{T}"/> adapter), then from the registered services. Returns null when
        /// nothing answers.
        /// </summary>
        public object Require(IServiceRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            return ServiceExtensions.RequireFrom(_owner, request) ?? RequireRegistered(request);
        }

        /// <summary>
        /// Registers a named implementation, replacing an earlier one with the same name.
        /// </summary>
        internal static void Register(Type serviceType, string name, object instance)
        {
            lock (_lock)
            {
                if (!_named.TryGetValue(serviceType, out var list))
                {
                    list = new List<KeyValuePair<string, object>>();
                    _named.Add(serviceType, list);
                }

                var index = list.FindIndex(a => a.Key == name);
                var entry = new KeyValuePair<string, object>(name, instance);

                if (index >= 0)
                    list[index] = entry;
                else
                    list.Add(entry);
            }
        }

        /// <summary>
        /// The first registered service that matches the request: default implementations first, then
        /// named ones, each in registration order.
        /// </summary>
        private static object RequireRegistered(IServiceRequest request)
        {
            lock (_lock)
            {
                foreach (var entry in _implementations)
                {
                    if (request.MatchService(entry.Key) || request.MatchService(entry.Value.GetType()))
                        return entry.Value;
                }

                foreach (var pair in _named)
                {
                    foreach (var entry in pair.Value)
                    {
                        if (request.MatchService(pair.Key) || request.MatchService(entry.Value.GetType()))
                            return entry.Value;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Registers named implementations of the service <typeparamref name="T"/>.
    /// </summary>
    public sealed class ServiceRegistration<T> where T : class
    {
        internal ServiceRegistration()
        {
        }

        /// <summary>
        /// Registers <paramref name="instance"/> under <paramref name="name"/>, replacing an earlier
        /// implementation with the same name.
        /// </summary>
        public ServiceRegistration<T> Register(T instance, string name)
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A service name is required.", nameof(name));

            Context.Register(typeof(T), name, instance);
            return this;
        }

        /// <summary>
        /// Registers <paramref name="instance"/> under the name given by the <see cref="CatalogableAttribute"/>
        /// of its class.
        /// </summary>
        public ServiceRegistration<T> Register(T instance)
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            return Register(instance, instance.GetType().GetCustomAttribute<CatalogableAttribute>()?.Name);
        }
    }
}
