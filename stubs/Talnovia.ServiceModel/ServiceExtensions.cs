// Stand-in for the outside service library Talnovia.ServiceModel, which no package registry serves:
// the extension methods that ask any object for a service, including the discovery of the
// Extension<T> adapters by reflection.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Talnovia.ServiceModel
{
    /// <summary>
    /// Asks objects for services.
    /// </summary>
    public static class ServiceExtensions
    {
        /// <summary>
        /// Returns the object as a <typeparamref name="T"/>: the object itself when it is one, else
        /// the answer of its RequireLocal (for an <see cref="IServiceRequestHandler"/>), else an
        /// <see cref="Extension{X}"/> adapter implementing <typeparamref name="T"/> for it. Returns null
        /// when none of them applies, or when the object is null.
        /// </summary>
        public static T Require<T>(this object obj) where T : class
        {
            if (obj == null)
                return null;

            if (obj is T result)
                return result;

            return RequireFrom(obj, new ServiceRequest(typeof(T))) as T;
        }

        /// <summary>
        /// Returns the service scope of the object: requests made to it are answered by the object
        /// first and by the registered services next.
        /// </summary>
        public static Context Context(this object obj)
        {
            return new Context(obj);
        }

        /// <summary>
        /// Answers a request from the object alone: the object itself, its RequireLocal, or an
        /// adapter. Null when nothing answers.
        /// </summary>
        internal static object RequireFrom(object obj, IServiceRequest request)
        {
            if (obj == null)
                return null;

            if (request.MatchService(obj.GetType()))
                return obj;

            var handler = obj as IServiceRequestHandler;
            if (handler != null)
            {
                var local = handler.RequireLocal(request);
                if (local != null)
                    return local;
            }

            var adapter = ExtensionCatalog.Find(obj.GetType(), request);
            if (adapter == null)
                return null;

            return ExtensionCatalog.GetInstance(obj, adapter);
        }
    }

    /// <summary>
    /// Finds, creates and keeps the <see cref="Extension{T}"/> adapters of objects.
    /// </summary>
    internal static class ExtensionCatalog
    {
        /// <summary>An adapter class and the type of object it extends.</summary>
        internal sealed class Adapter
        {
            public Type Type;
            public Type InstanceType;
        }

        private static volatile List<Adapter> _adapters;
        // The chosen adapter per object type and requested type (null when there is none).
        private static readonly ConcurrentDictionary<(Type, Type), Adapter> _choices = new ConcurrentDictionary<(Type, Type), Adapter>();
        // The adapters created for each object, by adapter type; they live as long as their object,
        // so that asking again gives the same adapter (the editor compares element types by reference).
        private static readonly ConditionalWeakTable<object, ConcurrentDictionary<Type, object>> _instances = new ConditionalWeakTable<object, ConcurrentDictionary<Type, object>>();

        /// <summary>
        /// The adapter that answers the request for objects of <paramref name="objectType"/>, extending
        /// the most specific type; null when there is none.
        /// </summary>
        public static Adapter Find(Type objectType, IServiceRequest request)
        {
            var typed = request as ServiceRequest;
            if (typed != null)
                return _choices.GetOrAdd((objectType, typed.ServiceType), key => Choose(objectType, request));

            return Choose(objectType, request);
        }

        /// <summary>
        /// The adapter of the given type attached to <paramref name="obj"/>, created on first use.
        /// </summary>
        public static object GetInstance(object obj, Adapter adapter)
        {
            var adapters = _instances.GetValue(obj, key => new ConcurrentDictionary<Type, object>());

            return adapters.GetOrAdd(adapter.Type, type =>
            {
                var instance = Activator.CreateInstance(type, true);
                ((IExtension)instance).Attach(obj);
                return instance;
            });
        }

        private static Adapter Choose(Type objectType, IServiceRequest request)
        {
            var candidates = GetAdapters()
                .Where(a => a.InstanceType.IsAssignableFrom(objectType) && request.MatchService(a.Type))
                .ToList();

            // Keep the adapters whose extended type has no more derived one among the candidates,
            // then prefer classes over interfaces and deeper types.
            return candidates
                .Where(a => !candidates.Any(b => b.InstanceType != a.InstanceType && a.InstanceType.IsAssignableFrom(b.InstanceType)))
                .OrderByDescending(a => Specificity(a.InstanceType))
                .ThenBy(a => a.Type.FullName, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        private static int Specificity(Type type)
        {
            if (type.IsInterface)
                return type.GetInterfaces().Length;

            var depth = 1000;
            for (var t = type.BaseType; t != null; t = t.BaseType)
                depth++;

            return depth;
        }

        private static List<Adapter> GetAdapters()
        {
            var adapters = _adapters;
            if (adapters != null)
                return adapters;

            adapters = new List<Adapter>();
            var library = typeof(Extension<>).Assembly;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only this library and the assemblies that reference it can hold adapters.
                if (assembly != library && !assembly.GetReferencedAssemblies().Any(a => AssemblyName.ReferenceMatchesDefinition(a, library.GetName())))
                    continue;

                foreach (var type in GetTypes(assembly))
                {
                    if (!type.IsClass || type.IsAbstract || type.ContainsGenericParameters)
                        continue;

                    var instanceType = GetExtendedType(type);
                    if (instanceType == null || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                        continue;

                    adapters.Add(new Adapter { Type = type, InstanceType = instanceType });
                }
            }

            _adapters = adapters;
            return adapters;
        }

        /// <summary>
        /// The X of the Extension&lt;X&gt; base class of <paramref name="type"/>, or null.
        /// </summary>
        private static Type GetExtendedType(Type type)
        {
            for (var t = type.BaseType; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Extension<>))
                    return t.GetGenericArguments()[0];
            }

            return null;
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                return exception.Types.Where(t => t != null);
            }
        }
    }
}
