/*
 * An in-memory node that only collects the child nodes appended to it. Its types come from the
 * target type names, each at level 0, and its Name is the first of them, so at least one type is
 * needed or indexing _types[0] throws. Its value always reads null and cannot be set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Extension;
using System.Linq;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyTransformNode: ServiceObject, INode
    {
        List<INode> _childNodes;
        NodeType[] _types;

        public GenesyTransformNode(String[] targetTypes)
        {
            // Made once; Types returns this same array.
            _types = targetTypes.Select(
                a => new NodeType() { Name = a, Level = 0 }).ToArray();
        }

        public string Name
        {
            get 
            {
                return _types[0].Name;
            }            
        }

        public IEnumerable<INode> ChildNodes(String name, String[] types)
        {
            if (_childNodes == null)
                return Enumerable.Empty<INode>();

            var items = _childNodes.AsEnumerable();
            // A null or empty name matches every child; otherwise names must be equal.
            if(string.IsNullOrEmpty(name) == false)
                items = items.Where((a => a.Name == name));

            // A child matches only if its type names contain every requested type.
            if (types != null && types.Length > 0)
                items = items.Where(a => a.Types().Select(b=>b.Name).ContainsAll(types));

            return items;
        }

        public IEnumerable<NodeType> Types()
        {
            return _types;
        }

        public INode Parent
        {
            get;
            set;
        }

        public void AppendChild(INode node, NodeParentDisposition parentDisposition)
        {
            if (_childNodes == null)
                _childNodes = new List<INode>();

            // The disposition is ignored; children keep their order of appending, duplicates
            // included.
            _childNodes.Add(node);
        }


        object INode.Value
        {
            get
            {
                return null;
            }
            set
            {
                throw new NotSupportedException();
            }
        }
    }
}
