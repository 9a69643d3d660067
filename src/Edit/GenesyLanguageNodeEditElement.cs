/*
 * Adapts a generic node to the edit-element interface, so node trees can be browsed like Genesy
 * definitions. Children and named lookups come from NodeQuery on the wrapped node and are
 * converted with Require. A name not found among the children is looked up through the parent
 * chain. The content and value types are always null, and the only type name is the node's own
 * name.
 */
using Talnovia.ServiceModel;
using Genesy.Nodes;
using System.Collections.Generic;
using System.Linq;

namespace Genesy.Core.Edit
{
    public class GenesyLanguageNodeEditElement : Extension<Genesy.Nodes.INode>, Genesy.Nodes.INodeEditElement
    {
        public IEnumerable<Genesy.Nodes.INodeEditElement> Elements ()
        {
            return NodeQuery.ChildNodes(_instance).Select(a => a.Require<Genesy.Nodes.INodeEditElement>());
        }
        public Genesy.Nodes.INodeEditElement? FindChild (string name)
        {
            // Only the first child with that name is used; others with the same name are ignored.
            var result = NodeQuery.ChildNodes(_instance, name).FirstOrDefault();
            return result?.Require<Genesy.Nodes.INodeEditElement>();
        }
        public Genesy.Nodes.INodeEditElement? ResolveReference (NodeEditContext context, string name)
        {
            var result = FindChild(name);
            if (result != null)
                return result;
            if (Parent != null)
                return Parent.ResolveReference(context, name);
            return null;
        }
        public Genesy.Nodes.INodeEditElement? ContentType => null;
        public string?                     Name => _instance.Name;
        public Genesy.Nodes.INodeEditElement?      Parent => _instance.Parent.Require<Genesy.Nodes.INodeEditElement>();
        public IEnumerable<string>              Types => [_instance.Name];
        public Genesy.Nodes.INodeEditElement?      ValueType => null;
        public int                              IconIndex => 0;
    }
}
