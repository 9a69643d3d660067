/*
 * Resolves names from a dictionary of nodes keyed by node name; the context node argument is never
 * consulted. Adding a node under an existing name replaces the earlier node. Each Add or Clear
 * raises ResolverVersion, which fires ResolverVersionChanged. A name maps to at most one node, so
 * ResolveNodes returns zero or one element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyStaticNodeResolver : INodeResolver
    {
        Dictionary<string, INode> _nodes;
        int _resolverVersion;

        public GenesyStaticNodeResolver()
        {
            _nodes = new Dictionary<string, INode>();
        }

        public GenesyStaticNodeResolver(IEnumerable<INode> nodes)
            : this()
        {
            foreach (var node in nodes)
                Add(node);
        }

        public void Add(INode node)
        {
            // Raises the version even when the same node is added again. Building from a sequence
            // raises it once per node, before any handler can be attached.
            _nodes[node.Name] = node;
            ResolverVersion++;
        }

        public void Clear()
        {
            _nodes.Clear();
            ResolverVersion++;
        }

        public INode ResolveSingleNode(string name, INode contextNode)
        {
            INode result;
            if (_nodes.TryGetValue(name, out result))
                return result;

            return null;
        }

        public IEnumerable<INode> ResolveNodes(string name, INode contextNode)
        {
            INode result = ResolveSingleNode(name, contextNode);
            if (result != null)
                return new INode[] { result };

            return Enumerable.Empty<INode>();
        }

        public IEnumerable<string> EnumResolverNames()
        {
            return _nodes.Keys;
        }

        /// <summary>
        /// The setter is private, so the version changes only through Add and Clear.
        /// </summary>
        public int ResolverVersion
        {
            get { return _resolverVersion; }
            private set
            {
                if (_resolverVersion == value)
                    return;

                _resolverVersion = value;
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
