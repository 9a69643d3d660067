/*
 * Resolves names to nodes and functions by asking an ordered list of resolvers, from the last
 * added back to the first, and caches the results when the AllowCache flag is set. Each node cache
 * entry stores the global resolution version of its name and is ignored once that version changes.
 * All caches are cleared when the context-wide cache version changes or ResolverVersion is given a
 * new value. A static counter raised by NoCache scopes forces fresh lookups while any scope is
 * open. Subclasses choose the list type through CreateResolversList, which the constructor calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Genesy.Nodes;

namespace Genesy.Core
{
    public abstract class GenesyResolutionContext : INodeResolver, IGenesyFunctionResolver
    {
        /// <summary>
        /// Static, so an open NoCache scope bypasses cache reads in every instance. Each scope must
        /// be disposed to undo its increment, and fresh results are still written to the cache
        /// while a scope is open.
        /// </summary>
        static int _noCacheCount;

        public class NoCacheScope : IDisposable
        {
            public NoCacheScope()
            {
                _noCacheCount++;
            }

            public void Dispose()
            {
                _noCacheCount--;
            }
        }

        /// <summary>
        /// IsValid compares the stored version with the current global version for the entry's
        /// name, so a change to one name invalidates only that name's entries.
        /// </summary>
        public class CacheEntry
        {
            public string Name;
            public int GlobalVersion;
            public INode[] Nodes;

            public bool IsValid
            {
                get { return GenesyContext.Current.GlobalResolutionContext.GetVersion(Name) == GlobalVersion; }
            }
        }

        protected IList<INodeResolver> _resolvers;
        protected Dictionary<string, CacheEntry> _singleCache;
        protected Dictionary<string, CacheEntry> _manyCache;
        protected Dictionary<string, IGenesyFunction> _functionCache;
        protected GenesyResolverFlags _flags;
        protected int _cacheVersion;
        protected int _resolverVersion;

        protected abstract IList<INodeResolver> CreateResolversList();

        public static IDisposable NoCache()
        {
            return new NoCacheScope();
        }



        /// <summary>
        /// CreateResolversList is called from the base constructor, so it runs before any derived
        /// constructor body. The three caches exist only when AllowCache is set, which is why every
        /// cache access is guarded by IsAllowCache.
        /// </summary>
        public GenesyResolutionContext(IEnumerable<INodeResolver> resolvers, GenesyResolverFlags flags)
        {
            _flags = flags;
            _resolvers = CreateResolversList();
            if (resolvers != null)
            {
                foreach (var resolver in resolvers)
                    _resolvers.Add(resolver);
            }
            if (IsAllowCache)
            {
                _singleCache = new Dictionary<string, CacheEntry>();
                _manyCache = new Dictionary<string, CacheEntry>();
                _functionCache = new Dictionary<string, IGenesyFunction>();
            }
        }

        public bool IsAllowCache
        {
            get { return (_flags & GenesyResolverFlags.AllowCache) != 0; }
        }

        public IList<INodeResolver> Resolvers
        {
            get { return _resolvers; }
        }

        /// <summary>
        /// Resolvers added later win: the first non-null function found from the end of the list is
        /// used. Entries that are not IGenesyFunctionResolver are skipped. A null result is cached
        /// too, so a miss is remembered until the cache is cleared. This method ignores NoCache
        /// scopes and does not call ValidateCache itself.
        /// </summary>
        public IGenesyFunction ResolveFunction(string name, INode contextNode)
        {
            IGenesyFunction function = null;

            if (IsAllowCache && _functionCache.TryGetValue(name, out function))
                return function;

            for (int i = _resolvers.Count - 1; i >= 0; --i)
            {
                var resolver = _resolvers[i] as IGenesyFunctionResolver;
                if (resolver != null)
                {
                    function = resolver.ResolveFunction(name, contextNode);
                    if (function != null)
                        break;
                }
            }
            if (IsAllowCache)
                _functionCache[name] = function;

            return function;
        }

        /// <summary>
        /// Unlike ResolveSingleNode, this merges the results of all resolvers. The HashSet drops
        /// nodes returned by more than one resolver, and the array follows the set's order, not
        /// resolver priority. Empty results are not cached, so a name with no nodes is looked up
        /// again every time. Cached nodes are marked with SetCached.
        /// </summary>
        public IEnumerable<INode> ResolveNodes(string name, INode contextNode)
        {
            INode[] result = null;

            GenesyContext.Current.Stats.ResolveCount++;

            ValidateCache();

            CacheEntry entry;
            if (!IsAllowCache || _noCacheCount > 0 || !_manyCache.TryGetValue(name, out entry) || !entry.IsValid)
            {
                var set = new HashSet<INode>();
                for (int i = _resolvers.Count - 1; i >= 0; --i)
                {
                    foreach (var node in _resolvers[i].ResolveNodes(name, contextNode))
                        set.Add(node);
                }
                result = set.ToArray();

                if (IsAllowCache && result.Any())
                {
                    _manyCache[name] = new CacheEntry { Name = name, GlobalVersion = GenesyContext.Current.GlobalResolutionContext.GetVersion(name), Nodes = result };
                    foreach (var node in result)
                        node.SetCached();
                }
            }
            else
            {
                result = entry.Nodes;
                GenesyContext.Current.Stats.ResolveCacheHints++;
            }

            return result;
        }

        /// <summary>
        /// Stops at the first non-null node found from the end of the list and keeps whatever that
        /// node's ValidateCache returns. Example: with resolvers [A, B] that both know the name,
        /// B's node is returned. A miss is not cached.
        /// </summary>
        public INode ResolveSingleNode(string name, INode contextNode)
        {
            INode node = null;

            GenesyContext.Current.Stats.ResolveCount++;

            ValidateCache();

            CacheEntry entry;
            if (!IsAllowCache || _noCacheCount > 0 || !_singleCache.TryGetValue(name, out entry) || !entry.IsValid)
            {

                for (int i = _resolvers.Count - 1; i >= 0; --i)
                {
                    node = _resolvers[i].ResolveSingleNode(name, contextNode);
                    if (node != null)
                    {
                        node = node.ValidateCache();
                        break;
                    }
                }

                if (IsAllowCache && node != null)
                {
                    _singleCache[name] = new CacheEntry { Name = name, GlobalVersion = GenesyContext.Current.GlobalResolutionContext.GetVersion(name), Nodes = new INode[] { node } };
                    node.SetCached();
                }
            }
            else
            {
                node = entry.Nodes[0];
                GenesyContext.Current.Stats.ResolveCacheHints++;
            }

            return node;
        }

        public void ClearCache()
        {
            if (IsAllowCache)
            {
                _singleCache.Clear();
                _manyCache.Clear();
                _functionCache.Clear();
            }
        }

        /// <summary>
        /// Collects names from every resolver in list order, and names can repeat.
        /// </summary>
        public IEnumerable<string> EnumResolverNames()
        {
            return _resolvers.SelectMany(a => a.EnumResolverNames());
        }

        /// <summary>
        /// Ignores null and resolvers already present, unlike the constructor, which adds every
        /// supplied resolver. Adding a resolver does not clear the caches.
        /// </summary>
        public void Add(INodeResolver value)
        {
            if (value == null || _resolvers.Contains(value))
                return;

            _resolvers.Add(value);
        }

        /// <summary>
        /// Clears only while caching is enabled on the context. The stored version is updated only
        /// at that point, so a version change seen while caching is off is acted on once caching is
        /// turned back on.
        /// </summary>
        protected virtual void ValidateCache()
        {
            if (IsAllowCache && GenesyContext.Current.CacheVersion != _cacheVersion && GenesyContext.Current.IsCacheEnabled)
            {
                ClearCache();
                _cacheVersion = GenesyContext.Current.CacheVersion;
            }
        }

        /// <summary>
        /// Setting a different value clears every cache and raises ResolverVersionChanged. Setting
        /// the same value does nothing.
        /// </summary>
        public int ResolverVersion
        {
            get { return _resolverVersion; }
            set
            {
                if (_resolverVersion == value)
                    return;

                _resolverVersion = value;
                ClearCache();
                OnResolverVersionChanged(null);
            }
        }

        public event EventHandler ResolverVersionChanged;

        void OnResolverVersionChanged(EventArgs e)
        {
            if (ResolverVersionChanged != null)
                ResolverVersionChanged(this, e);
        }

    }

}
