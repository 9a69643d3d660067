/*
 * Catalog service for built-in functions and node resolvers. Regular and inline functions live in
 * two separate name-keyed maps, so one name can appear in both. Registering a name again replaces
 * its earlier entry in that map, and looking up an unknown name returns null instead of throwing.
 * Resolvers are kept in registration order, and the same resolver can be added more than once.
 */
using System.Collections.Generic;
using Talnovia.ServiceModel;
using System.Reflection;
using Genesy.Nodes;


namespace Genesy.Core
{
    public sealed class GenesyGlobalCatalog : ServiceObject, IGenesyGlobalCatalog
    {
        List<INodeResolver> _resolvers;
        Dictionary<string, GenesyBuiltInFunction> _functionsMap;
        Dictionary<string, GenesyBuiltInFunction> _inlineFunctionsMap;

        public GenesyGlobalCatalog()
        {
            _resolvers = new List<INodeResolver>();
            _functionsMap = new Dictionary<string, GenesyBuiltInFunction>();
            _inlineFunctionsMap = new Dictionary<string, GenesyBuiltInFunction>();
        }

        /// <summary>
        /// Wraps the instance and the reflected method in a GenesyBuiltInFunction stored under the
        /// given name.
        /// </summary>
        public void RegisterFunction(string name, object instance, MethodInfo method)
        {
            var function = new GenesyBuiltInFunction { Name = name, Instance = instance, Method = method};
            _functionsMap[name] = function;
        }

        public void RegisterInlineFunction(string name, object instance, MethodInfo method)
        {
            var function = new GenesyBuiltInFunction { Name = name, Instance = instance, Method = method };
            _inlineFunctionsMap[name] = function;
        }

        public GenesyBuiltInFunction GetFunction(string name)
        {
            GenesyBuiltInFunction function;

            if (_functionsMap.TryGetValue(name, out function))
                return function;

            return null;
        }

        public GenesyBuiltInFunction GetInlineFunction(string name)
        {
            GenesyBuiltInFunction function;

            if (_inlineFunctionsMap.TryGetValue(name, out function))
                return function;

            return null;
        }

        /// <summary>
        /// Returns the dictionary's live value collection. Registering a function while a caller is
        /// enumerating it makes that enumeration throw on its next step.
        /// </summary>
        public IEnumerable<GenesyBuiltInFunction> EnumFunctions()
        {
            return _functionsMap.Values;
        }

        public IEnumerable<GenesyBuiltInFunction> EnumInlineFunctions()
        {
            return _inlineFunctionsMap.Values;
        }

        /// <summary>
        /// Appends without a duplicate check, unlike GenesyResolutionContext.Add.
        /// </summary>
        public void RegisterNodeResolver(INodeResolver resolver)
        {
            _resolvers.Add(resolver);
        }

        public IEnumerable<INodeResolver> EnumNodeResolvers()
        {
            return _resolvers;
        }
    }
}
