/*
 * Wraps one result object of any kind and offers several views of it: extracted nodes, a typed
 * sequence, a cast value and emptiness checks. The node list is built lazily by
 * GenesyCore.ExtractNodes and cached until Content is set to a different object. When the content
 * is enumerated, a string counts as a single value, not as a sequence of characters.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Extension;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyOutputContainer : INodeResult, IValueProvider, IEnumerable
    {
        object _content;
        INode[] _nodesCache;

        public GenesyOutputType OutputType;

        public GenesyOutputContainer()
        {
        }

        public GenesyOutputContainer(object content)
        {
            _content = content;
        }

        /// <summary>
        /// The cache is cleared only by the Content setter, so changes made inside the same content
        /// object are not seen until Content is reassigned.
        /// </summary>
        public IEnumerable<INode> Nodes()
        {
            if (_nodesCache == null)
                _nodesCache = GenesyCore.ExtractNodes(_content).ToArray();

            return _nodesCache;
        }

        public INode SingleNode()
        {
            // Null when the content holds no nodes.
            return Nodes().FirstOrDefault();
        }

        /// <summary>
        /// A collection yields only its elements of type T. Any other content yields itself when it
        /// is a T, and nothing otherwise. Example: content "abc" gives one item when T is string
        /// and none when T is char.
        /// </summary>
        public IEnumerable<T> ToEnumerable<T>()
        {
            if (_content is IEnumerable && !(_content is string))
                return ((IEnumerable)_content).OfType<T>();
            else if (_content is T)
                return SingleEnumerable.Create((T)_content);
            else
                return Enumerable.Empty<T>();
        }

        /// <summary>
        /// A direct cast: it throws InvalidCastException when the content is not a T.
        /// </summary>
        public T Value<T>()
        {
            return (T)_content;
        }

        public object Content
        {
            get { return _content; }
            set 
            {
                if (value == _content)
                    return;
                _content = value;
                _nodesCache = null;
            }
        }

        public object Value(Type requiredType)
        {
            return _content;
        }

        /// <summary>
        /// Null content counts as a single value, and IsEmpty reports it as empty too.
        /// </summary>
        public bool HasSingleValue
        {
            get
            {
                if (_content == null)
                    return true;

                return _content.ExtractList<object>().Count == 1;
            }
        }

        public bool IsEmpty
        {
            get
            {
                if (_content == null)
                    return true;

                return _content.ExtractList().Count == 0;
            }
        }

        public bool HasOnlyNodes
        {
            get { return false; }
        }

        /// <summary>
        /// Goes through ToEnumerable&lt;object&gt;, so null content enumerates nothing.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return this.ToEnumerable<object>().GetEnumerator();
        }
    }
}
